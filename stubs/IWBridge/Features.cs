// Replacement for the exchange-file reader: the features of an exchange and their properties.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IWBridge.ShapeImport
{
    public class PropertyNaming
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public string CategoryLabel { get; set; }
        [XmlAttribute] public string Tooltip { get; set; }
        [XmlAttribute] public IWParameterType Type { get; set; }
        [XmlAttribute] public bool Hidden { get; set; }
        [XmlAttribute] public bool IsStation { get; set; }
    }

    public class Feature
    {
        [XmlAttribute] public string ID { get; set; } = "";
        [XmlAttribute] public string Guid { get; set; } = "";
        [XmlAttribute] public string ComponentTypeName { get; set; } = "";
        [XmlAttribute] public string Category { get; set; } = "";
        [XmlAttribute] public long Cid { get; set; }
        [XmlAttribute] public long SourceFid { get; set; }

        [XmlIgnore] public Dictionary<string, string> DataIdentityParameters { get; set; } = new Dictionary<string, string>();
        [XmlIgnore] public Dictionary<string, PropertyNaming> DataIdentityParametersType { get; set; } = new Dictionary<string, PropertyNaming>();
        [XmlIgnore] public Dictionary<string, string> StaticParameters { get; set; } = new Dictionary<string, string>();
        [XmlIgnore] public Dictionary<string, PropertyNaming> StaticParametersType { get; set; } = new Dictionary<string, PropertyNaming>();

        [XmlArray("DataIdentityParameters"), XmlArrayItem("Item")]
        public IMXReader.Item[] DataIdentityParametersXml { get => IMXReader.Item.FromMap(DataIdentityParameters); set => DataIdentityParameters = IMXReader.Item.ToMap(value); }

        [XmlArray("DataIdentityParametersType"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] DataIdentityParametersTypeXml { get => IMXReader.Item.FromMap(DataIdentityParametersType); set => DataIdentityParametersType = IMXReader.Item.ToMap(value); }

        [XmlArray("StaticParameters"), XmlArrayItem("Item")]
        public IMXReader.Item[] StaticParametersXml { get => IMXReader.Item.FromMap(StaticParameters); set => StaticParameters = IMXReader.Item.ToMap(value); }

        [XmlArray("StaticParametersType"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] StaticParametersTypeXml { get => IMXReader.Item.FromMap(StaticParametersType); set => StaticParametersType = IMXReader.Item.ToMap(value); }

        // Keys of the meshes (Meshes/Mesh/@Key) that make this feature.
        [XmlArrayItem("ObjId")]
        public List<string> ObjIds { get; set; } = new List<string>();

        public List<Extrusion> Extrusions { get; set; } = new List<Extrusion>();
        public List<EndPlane> EndPlanes { get; set; } = new List<EndPlane>();
        public List<PartInstance> PartInstances { get; set; } = new List<PartInstance>();
        public List<AcisGeometry> AcisGeometries { get; set; } = new List<AcisGeometry>();
        public List<ParametricReference> ParametricReferences { get; set; } = new List<ParametricReference>();
    }

    public class Structure : Feature
    {
        [XmlAttribute] public double UnitScale { get; set; } = 1.0;
        [XmlAttribute] public double MinTerrainElevation { get; set; }
        public Position StartPoint { get; set; } = new Position();
        public List<CrossSections> PartSizes { get; set; } = new List<CrossSections>();

        [XmlArrayItem("Feature", typeof(Feature))]
        [XmlArrayItem("Deck", typeof(Deck))]
        [XmlArrayItem("Segment", typeof(Segment))]
        [XmlArrayItem("Girder", typeof(Girder))]
        [XmlArrayItem("Abutment", typeof(Abutment))]
        [XmlArrayItem("Pier", typeof(Pier))]
        [XmlArrayItem("Portal", typeof(Portal))]
        [XmlArrayItem("TunnelSegment", typeof(TunnelSegment))]
        [XmlArrayItem("GenericCityFeature", typeof(GenericCityFeature))]
        public List<Feature> Components { get; set; } = new List<Feature>();
    }

    public class Road : Feature
    {
        [XmlAttribute] public string AlignmentName { get; set; }
        [XmlAttribute] public string AlignmentGuid { get; set; }
        public string Alignment3dJson { get; set; }
        [XmlAttribute] public double StartDistanceAlongAlignment { get; set; } = double.NaN;
        [XmlAttribute] public double EndDistanceAlongAlignment { get; set; } = double.NaN;
        [XmlAttribute] public double StructureRangeStartDistance { get; set; } = double.NaN;
        [XmlAttribute] public double StructureRangeEndDistance { get; set; } = double.NaN;
    }

    public class Deck : Feature
    {
        public List<Segment> Segments { get; set; } = new List<Segment>();
    }

    public class Segment : Feature
    {
        [XmlIgnore] public Dictionary<string, PropertyNaming> ParameterTypes { get; set; } = new Dictionary<string, PropertyNaming>();

        [XmlArray("ParameterTypes"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] ParameterTypesXml { get => IMXReader.Item.FromMap(ParameterTypes); set => ParameterTypes = IMXReader.Item.ToMap(value); }

        public List<Slice> Slices { get; set; } = new List<Slice>();
    }

    public class TunnelSegment : Feature
    {
        [XmlIgnore] public Dictionary<string, PropertyNaming> ParameterTypes { get; set; } = new Dictionary<string, PropertyNaming>();

        [XmlArray("ParameterTypes"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] ParameterTypesXml { get => IMXReader.Item.FromMap(ParameterTypes); set => ParameterTypes = IMXReader.Item.ToMap(value); }

        public List<Slice> Slices { get; set; } = new List<Slice>();
    }

    public class Girder : Feature
    {
        [XmlIgnore] public Dictionary<string, PropertyNaming> ParameterTypes { get; set; } = new Dictionary<string, PropertyNaming>();

        [XmlArray("ParameterTypes"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] ParameterTypesXml { get => IMXReader.Item.FromMap(ParameterTypes); set => ParameterTypes = IMXReader.Item.ToMap(value); }

        public List<Slice> Slices { get; set; } = new List<Slice>();

        public List<GenericCityFeature> GenericFeatures { get; set; } = new List<GenericCityFeature>();
    }

    public class Abutment : Feature
    {
        public List<GenericCityFeature> GenericFeatures { get; set; } = new List<GenericCityFeature>();
    }

    public class Pier : Feature
    {
        public List<GenericCityFeature> GenericFeatures { get; set; } = new List<GenericCityFeature>();
    }

    public class Portal : Feature
    {
        public List<GenericCityFeature> GenericFeatures { get; set; } = new List<GenericCityFeature>();
    }

    public class GenericCityFeature : Feature
    {
    }

    public class LinearDecoration : Feature
    {
    }

    public class Slice
    {
        [XmlAttribute] public string Guid { get; set; } = "";
        [XmlAttribute] public long SourceFid { get; set; }

        [XmlIgnore] public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        [XmlIgnore] public Dictionary<string, string> StaticParameters { get; set; } = new Dictionary<string, string>();

        [XmlArray("Parameters"), XmlArrayItem("Item")]
        public IMXReader.Item[] ParametersXml { get => IMXReader.Item.FromMap(Parameters); set => Parameters = IMXReader.Item.ToMap(value); }

        [XmlArray("StaticParameters"), XmlArrayItem("Item")]
        public IMXReader.Item[] StaticParametersXml { get => IMXReader.Item.FromMap(StaticParameters); set => StaticParameters = IMXReader.Item.ToMap(value); }
    }

    public class PartInstance
    {
        [XmlAttribute] public string Key { get; set; } = "";
        [XmlAttribute] public string CacheName { get; set; } = "";
        [XmlAttribute] public string PartSizeGUID { get; set; } = "";
        [XmlAttribute] public string PartSizeName { get; set; } = "";
        [XmlAttribute] public string PartFamilyGUID { get; set; } = "";

        [XmlArrayItem("Position")]
        public List<Position> Path { get; set; } = new List<Position>();

        public Matrix Transform { get; set; }

        [XmlIgnore] public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        [XmlIgnore] public Dictionary<string, PropertyNaming> ParameterTypes { get; set; } = new Dictionary<string, PropertyNaming>();

        [XmlArray("Parameters"), XmlArrayItem("Item")]
        public IMXReader.Item[] ParametersXml { get => IMXReader.Item.FromMap(Parameters); set => Parameters = IMXReader.Item.ToMap(value); }

        [XmlArray("ParameterTypes"), XmlArrayItem("PropertyNaming")]
        public PropertyNaming[] ParameterTypesXml { get => IMXReader.Item.FromMap(ParameterTypes); set => ParameterTypes = IMXReader.Item.ToMap(value); }
    }

    public class CrossSections
    {
        [XmlAttribute] public string PartSizeGUID { get; set; } = "";
        [XmlAttribute] public string FilePath { get; set; } = "";
        public BBox2d BBox { get; set; }
    }

    public class ParametricReference
    {
        [XmlAttribute] public string ParametricType { get; set; } = "";

        // JSON {"ZipPath": ..., "OriginalPath": ...} naming the family file.
        public string Path { get; set; }

        public Matrix Transform { get; set; }
    }
}
