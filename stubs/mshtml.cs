// Stand-in for mshtml (the Internet Explorer DOM interop assembly, not served by any package registry):
// only the interfaces the Grim Tools page script code names.
using System.Collections;

namespace mshtml
{
    public interface IHTMLElement
    {
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
        object getAttribute(string strAttributeName, int lFlags = 0);
    }
    public interface IHTMLDOMNode
    {
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
    }
    public interface IHTMLElementCollection : IEnumerable { }
    public interface HTMLDocument
    {
        IHTMLElement createElement(string eTag);
        IHTMLElementCollection getElementsByTagName(string v);
        IHTMLElementCollection scripts { get; }
    }
    public interface HTMLHeadElement : IHTMLElement, IHTMLDOMNode { }
    public interface HTMLScriptElement : IHTMLElement { }
}
