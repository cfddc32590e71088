using System.Xml.Linq;

namespace rage.Transform
{
    /// <summary>
    /// A null Result keeps the object as it was; otherwise Result replaces it.
    /// </summary>
    public class TransformResult
    {
        public XElement Result { get; set; }
    }
}
