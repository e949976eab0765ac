// Replacement for the exchange-file reader: reads an XML .imx once and hands out what it holds.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace IWBridge.ShapeImport
{
    public class IMXReader
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ImxFile));
        private readonly ImxFile _file;

        public IMXReader(string imxFileName)
        {
            using (FileStream stream = File.OpenRead(imxFileName))
            {
                _file = (ImxFile)_serializer.Deserialize(stream);
            }
        }

        public string ImxVersion() => _file.Version ?? "";

        public string ImxFingerprintId() => _file.FingerprintId ?? "";

        public string CoordSysName(Feature feature) => _file.CoordinateSystem?.Name ?? "";

        public string CoordSysWkt(Feature feature) => _file.CoordinateSystem?.Wkt ?? "";

        public List<Structure> ReadBridges() => _file.Bridges;

        public List<Structure> ReadTunnels() => _file.Tunnels;

        public List<Road> ReadRoads() => _file.Roads;

        public List<Feature> ReadGenericObjects() => _file.GenericObjects;

        public List<LinearDecoration> ReadLinearDecorations() => _file.LinearDecorations;

        // The meshes whose Key is one of ids, in the order of ids. The callers always pass true for
        // flag; it changes nothing here.
        public List<Mesh> ReadOptimizedMeshes(List<string> ids, bool flag)
        {
            return ids.SelectMany(id => _file.Meshes.Where(mesh => mesh.Key == id)).ToList();
        }

        internal string SatRecord(string guid)
        {
            SatText record = _file.AcisRecords.FirstOrDefault(r => r.Guid == guid);
            if (record == null)
            {
                throw new InvalidDataException("The exchange has no SAT record '" + guid + "'.");
            }
            return record.Text ?? "";
        }

        [XmlRoot("Imx")]
        public class ImxFile
        {
            [XmlAttribute] public string Version { get; set; }
            [XmlAttribute] public string FingerprintId { get; set; }
            public CoordSys CoordinateSystem { get; set; }

            [XmlArrayItem("Structure")]
            public List<Structure> Bridges { get; set; } = new List<Structure>();

            [XmlArrayItem("Structure")]
            public List<Structure> Tunnels { get; set; } = new List<Structure>();

            public List<Road> Roads { get; set; } = new List<Road>();

            [XmlArrayItem("GenericCityFeature", typeof(GenericCityFeature))]
            [XmlArrayItem("Feature", typeof(Feature))]
            public List<Feature> GenericObjects { get; set; } = new List<Feature>();

            public List<LinearDecoration> LinearDecorations { get; set; } = new List<LinearDecoration>();
            public List<Mesh> Meshes { get; set; } = new List<Mesh>();

            [XmlArrayItem("AcisRecord")]
            public List<SatText> AcisRecords { get; set; } = new List<SatText>();
        }

        public class CoordSys
        {
            [XmlAttribute] public string Name { get; set; }
            [XmlText] public string Wkt { get; set; }
        }

        public class SatText
        {
            [XmlAttribute] public string Guid { get; set; }
            [XmlText] public string Text { get; set; }
        }

        // Surrogate for the dictionaries, which XmlSerializer cannot read: an array of entries.
        public class Item
        {
            [XmlAttribute] public string Key { get; set; }
            [XmlAttribute] public string Value { get; set; }

            internal static Item[] FromMap(Dictionary<string, string> map) => map.Select(p => new Item { Key = p.Key, Value = p.Value }).ToArray();

            internal static PropertyNaming[] FromMap(Dictionary<string, PropertyNaming> map) => map.Values.ToArray();

            internal static Dictionary<string, string> ToMap(Item[] items)
            {
                var map = new Dictionary<string, string>();
                foreach (Item item in items ?? new Item[0])
                {
                    map[item.Key ?? ""] = item.Value ?? "";
                }
                return map;
            }

            // Keyed by PropertyNaming.Name, which the callers look the types up by.
            internal static Dictionary<string, PropertyNaming> ToMap(PropertyNaming[] namings)
            {
                var map = new Dictionary<string, PropertyNaming>();
                foreach (PropertyNaming naming in namings ?? new PropertyNaming[0])
                {
                    map[naming.Name ?? ""] = naming;
                }
                return map;
            }
        }
    }
}
