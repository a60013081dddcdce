/*
 * Decodes characters from a bit stream with a fixed, hand-built prefix-code tree. CD2RHuffmanNode
 * is either a leaf holding a nonzero Symbol or an inner node with up to two children. D2RHuffman
 * keeps a single tree in the static Root, built by Init, which either runs explicitly or runs on
 * the first decode. DecodeFromBitStream walks that tree from Root once per requested character. At
 * each inner node it takes one bit from the caller's stream, going to Left on 1 and to Right on 0.
 * The walk appends a character when it lands on a leaf. The stream's position advances by exactly
 * the bits consumed, so a caller can keep reading other fields after the text.
 */
namespace D2Data
{
    /// <summary>
    /// A tree node. It counts as a leaf only when Symbol is above '\0'. Inner nodes keep the
    /// default char zero, which the decoder uses to tell the two kinds apart. Both children default
    /// to null, so a leaf made from a char has no children. A node built from two nulls is an inner
    /// node with nowhere to go: the decoder reads one more bit there, lands on null, and emits
    /// nothing.
    /// </summary>
    internal class CD2RHuffmanNode
    {
        public CD2RHuffmanNode Right { get; set; } = null;
        public CD2RHuffmanNode Left { get; set; } = null;

        /// <summary>
        /// Makes a leaf. The symbol must be nonzero, because DecodeFromBitStream treats a zero
        /// Symbol as an inner node and would read another bit instead of emitting it. Frequency
        /// stays at its default zero.
        /// </summary>
        public CD2RHuffmanNode(char symbol)
        {
            Symbol = symbol;
        }

        /// <summary>
        /// The argument order is right child first, then left child. In Init, the first argument of
        /// every pair is therefore the branch taken on a 0 bit, and the second is the branch taken
        /// on a 1 bit. Either argument may be null, which marks a bit value that leads nowhere. A
        /// call with two nulls binds to this overload because null cannot convert to char.
        /// </summary>
        public CD2RHuffmanNode(CD2RHuffmanNode right, CD2RHuffmanNode left)
        {
            Right = right;
            Left = left;
        }

        /// <summary>
        /// Zero (the default) marks an inner node. Any nonzero char marks a leaf and is the text
        /// the decoder appends.
        /// </summary>
        public char Symbol { get; set; }
        public int Frequency { get; set; }
    }

    /// <summary>
    /// Shared, stateful decoder. Every caller uses the same static tree, so the codes it accepts
    /// are fixed by Init and cannot vary per call.
    /// </summary>
    public static class D2RHuffman
    {
        /// <summary>
        /// Null until Init runs. DecodeFromBitStream checks it and builds the tree on demand, so
        /// callers need not call Init first.
        /// </summary>
        private static CD2RHuffmanNode Root;

        /// <summary>
        /// Builds the whole tree in one expression and stores it in Root. Each call allocates a
        /// fresh tree and replaces the previous one, while the codes themselves stay the same.
        /// </summary>
        public static void Init()
        {
            // Read the nesting with the rule from the two-child constructor: first argument on bit
            // 0, second on bit 1. Example: bit 1 moves to Root's second argument, whose first
            // child is the ' ' leaf, so bits 1,0 decode to a space. Five 0 bits walk through the
            // first argument at every level down to 'w', and 0,0,0,0,1 ends at 'u'. Frequent
            // lowercase letters and digits sit a few levels down and get short codes. Uppercase
            // letters sit in the deep block, where many branches end in null and consume bits
            // without producing a character.
            Root = new CD2RHuffmanNode(
                new CD2RHuffmanNode(
                    new CD2RHuffmanNode(
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode(new CD2RHuffmanNode('w'), new CD2RHuffmanNode('u')),
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode(
                                    new CD2RHuffmanNode('8'),
                                    new CD2RHuffmanNode(
                                        new CD2RHuffmanNode('y'),
                                        new CD2RHuffmanNode(
                                            new CD2RHuffmanNode('5'),
                                            new CD2RHuffmanNode(
                                                new CD2RHuffmanNode('j'),
                                                new CD2RHuffmanNode(
                                                    new CD2RHuffmanNode(
                                                        new CD2RHuffmanNode(
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode('N'), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('J'))))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))))),
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))))),
                                                        new CD2RHuffmanNode(
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('A'), null), new CD2RHuffmanNode(null, null))))),
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('Q'), null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(new CD2RHuffmanNode('S'), null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('E'), null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))))))),
                                                    new CD2RHuffmanNode(
                                                        new CD2RHuffmanNode(
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('Z'), null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, new CD2RHuffmanNode('U')), new CD2RHuffmanNode(new CD2RHuffmanNode('T'), null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, new CD2RHuffmanNode('V')), new CD2RHuffmanNode(new CD2RHuffmanNode('L'), null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('F'), null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('D')))))),
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('K'), null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('P')))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('G'))),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, new CD2RHuffmanNode('H')), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(new CD2RHuffmanNode('I'), null), new CD2RHuffmanNode(null, null)))))),
                                                        new CD2RHuffmanNode(
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(new CD2RHuffmanNode('B'), null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, new CD2RHuffmanNode('C')), new CD2RHuffmanNode(null, new CD2RHuffmanNode('M'))),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))))),
                                                            new CD2RHuffmanNode(
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('R')))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, new CD2RHuffmanNode('O'))),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(new CD2RHuffmanNode('W'), null)))),
                                                                new CD2RHuffmanNode(
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(null, null))),
                                                                    new CD2RHuffmanNode(
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, null), new CD2RHuffmanNode(new CD2RHuffmanNode('X'), null)),
                                                                        new CD2RHuffmanNode(new CD2RHuffmanNode(null, new CD2RHuffmanNode('Y')), new CD2RHuffmanNode(null, null)))))))))))),
                                new CD2RHuffmanNode('h'))),
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode('s'),
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode(new CD2RHuffmanNode('2'), new CD2RHuffmanNode('n')),
                                new CD2RHuffmanNode('x')))),
                    new CD2RHuffmanNode(
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode('c'),
                                new CD2RHuffmanNode(new CD2RHuffmanNode('k'), new CD2RHuffmanNode('f'))),
                            new CD2RHuffmanNode('b')),
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode(new CD2RHuffmanNode('t'), new CD2RHuffmanNode('m')),
                            new CD2RHuffmanNode(new CD2RHuffmanNode('9'), new CD2RHuffmanNode('7'))))),
                new CD2RHuffmanNode(
                    new CD2RHuffmanNode(' '),
                    new CD2RHuffmanNode(
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode(new CD2RHuffmanNode('e'), new CD2RHuffmanNode('d')),
                                new CD2RHuffmanNode('p')),
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode('g'),
                                new CD2RHuffmanNode(
                                    new CD2RHuffmanNode(
                                        new CD2RHuffmanNode(new CD2RHuffmanNode('z'), new CD2RHuffmanNode('q')),
                                        new CD2RHuffmanNode('3')),
                                    new CD2RHuffmanNode(new CD2RHuffmanNode('v'), new CD2RHuffmanNode('6'))))),
                        new CD2RHuffmanNode(
                            new CD2RHuffmanNode(new CD2RHuffmanNode('r'), new CD2RHuffmanNode('l')),
                            new CD2RHuffmanNode(
                                new CD2RHuffmanNode('a'),
                                new CD2RHuffmanNode(
                                    new CD2RHuffmanNode(
                                        new CD2RHuffmanNode('1'),
                                        new CD2RHuffmanNode(new CD2RHuffmanNode('4'), new CD2RHuffmanNode('0'))),
                                    new CD2RHuffmanNode(new CD2RHuffmanNode('i'), new CD2RHuffmanNode('o'))))))));
        }

        /// <summary>
        /// Decodes count characters from bs. Each character starts a new walk at Root, reads one
        /// bit per inner node until a leaf is reached, and appends that leaf's symbol. The result
        /// has at most count characters. A walk that steps onto a null child ends without
        /// appending, yet still uses up one of the count iterations and the bits it read. The
        /// returned string can therefore be shorter than count while bs has still advanced past
        /// every bit that was read.
        /// </summary>
        public static string DecodeFromBitStream(BitStream bs, int count)
        {
            // Lazy build on the first call. Two threads calling at once could each run Init, and
            // the later assignment to Root wins.
            if (Root == null)
                Init();
            // Starts empty, so a zero count returns an empty string and reads no bits.
            string value = "";
            // The uint counter is compared with the int count after both widen to long. A negative
            // count therefore gives zero iterations instead of wrapping to a huge unsigned value,
            // and the method returns an empty string.
            for (uint i = 0; i < count; ++i)
            {
                // Declared outside the walk so the loop's step expression can use the bit read in
                // the body. Every pass either assigns v or breaks first, so the step always sees
                // the bit just read.
                uint v;
                // Each pass tests the current node, then reads a bit, then steps. Root is an inner
                // node, so the first pass always reads a bit. The walk ends either by break on a
                // leaf or when the chosen child is null. A 1 bit goes Left, which is the
                // constructor's second argument, and a 0 bit goes Right, the first argument.
                for (CD2RHuffmanNode node = Root; node != null; node = (v == 1) ? node.Left : node.Right)
                {
                    // A leaf stops the walk here, before any bit is read. The bits of the next
                    // character therefore begin right after the bits of this one's code, and no
                    // padding or separator is consumed between characters.
                    if (node.Symbol > '\0')
                    {
                        // Each append builds a new string, so the cost grows with the square of
                        // the result length. This is fine for the short texts the loop is driven
                        // with.
                        value += node.Symbol;
                        // Leaves only the inner walk; the outer loop goes on to the next
                        // character, restarting at Root.
                        break;
                    }
                    else
                        v = bs.ReadReversed(1);
                }
            }
            // Holds one character per walk that reached a leaf. Walks that ended on a null child
            // add nothing.
            return value;
        }
    }
}
