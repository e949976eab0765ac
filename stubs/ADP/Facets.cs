// Stand-in for the analytics SDK (Autodesk.ADPDesktopSDK.Facets): an envelope of facets kept in memory; nothing is sent.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ADPDesktopSDK.Facets
{
    public class Core
    {
        public enum ScopeEnum { DataExchange }
        public enum TypeEnum { Envelope }

        public ScopeEnum Scope { get; set; }
        public TypeEnum Type { get; set; }
        public List<object> Facets { get; } = new List<object>();

        // The envelope holds one facet of each type; the first call adds it.
        public T Facet<T>() where T : class, new()
        {
            T facet = Facets.OfType<T>().FirstOrDefault();
            if (facet == null)
            {
                facet = new T();
                Facets.Add(facet);
            }
            return facet;
        }
    }

    public class Component
    {
        public string ComponentName { get; set; }
        public string ComponentType { get; set; }
    }

    public class Content
    {
        public Dictionary<string, string> ContentMeta { get; } = new Dictionary<string, string>();

        public void SetContentMeta(string key, string value)
        {
            ContentMeta[key] = value;
        }
    }
}
