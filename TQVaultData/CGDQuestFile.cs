using System.Collections.Generic;
using System.IO;

namespace TQVaultData
{
    // quests.gdd Grim Dawn (levels_world001.map\<сложность>\), шифрован как player.gdc:
    // QSTX, 0, uid персонажа, блок 10 (токены), блок 11 (квесты: id, uid, блок задач {id, uid, блок {состояние, в работе, цели}});
    // квест выполнен, если все его задачи в состоянии 3
    public class CGDQuestFile
    {
        private string _fileName;

        // id выполненных квестов, как ключи Database.Quests (X8)
        public List<string> DoneQuests { get; private set; } = new List<string>();

        public CGDQuestFile(string fileName)
        {
            _fileName = fileName;
        }

        public void Read()
        {
            using (var ms = new MemoryStream(File.ReadAllBytes(_fileName)))
            {
                var gdc = new GDCrypto(ms);
                gdc.read_key();
                gdc.read_int(0x58545351, "magic"); // QSTX
                // The version must be 0.
                gdc.read_int(0, "version");
                // The character uid is skipped.
                gdc.read_bytes(16);
                // Block 10 is read only to move past it, and its contents are dropped.
                new GDRawBlock(10).read(gdc);

                var b = gdc.read_block_start(11);
                gdc.read_int(3, "quests version");
                for (uint q = gdc.read_int(); q > 0; q--)
                {
                    uint id = gdc.read_int();
                    gdc.read_bytes(16);
                    var bq = gdc.read_block_start(0);
                    // Starting from true means a quest with no tasks counts as done.
                    bool done = true;
                    for (uint t = gdc.read_int(); t > 0; t--)
                    {
                        gdc.read_int();
                        gdc.read_bytes(16);
                        var bt = gdc.read_block_start(0);
                        // The first int of a task's inner block is its state. The rest of that
                        // block is skipped.
                        done &= gdc.read_int() == 3;
                        gdc.read_bytes((int)(bt.end - gdc.Position));
                        gdc.read_block_end(bt);
                    }
                    gdc.read_block_end(bq);
                    // The id 0x1A2B becomes "00001A2B".
                    if (done) DoneQuests.Add(id.ToString("X8"));
                }
                gdc.read_block_end(b);
            }
        }
    }
}
