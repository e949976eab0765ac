// Stand-in for the Revit API (Autodesk.Revit.DB): spec, group and unit identifiers and the conversion to internal units.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? "";
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:angle");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Moment { get; } = new ForgeTypeId("spec:moment");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static ForgeTypeId Speed { get; } = new ForgeTypeId("spec:speed");
        public static ForgeTypeId Stress { get; } = new ForgeTypeId("spec:stress");
        public static ForgeTypeId HvacTemperature { get; } = new ForgeTypeId("spec:hvactemperature");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:volume");
        public static ForgeTypeId Mass { get; } = new ForgeTypeId("spec:mass");
        public static ForgeTypeId Stationing { get; } = new ForgeTypeId("spec:stationing");
        public static ForgeTypeId Custom { get; } = new ForgeTypeId("spec:custom");

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:integer");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:yesno");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("spec:material");
        }

        // How a parameter of the spec stores its value.
        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == String.Text)
            {
                return StorageType.String;
            }
            if (spec == Int.Integer || spec == Boolean.YesNo)
            {
                return StorageType.Integer;
            }
            if (spec == Reference.Material)
            {
                return StorageType.ElementId;
            }
            return spec == null ? StorageType.None : StorageType.Double;
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("group:geometry");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
        public static ForgeTypeId General { get; } = new ForgeTypeId("group:general");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("group:materials");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId General { get; } = new ForgeTypeId("unit:general");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("unit:degrees");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("unit:squareMeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId KilonewtonMeters { get; } = new ForgeTypeId("unit:kilonewtonMeters");
        public static ForgeTypeId KilometersPerHour { get; } = new ForgeTypeId("unit:kilometersPerHour");
        public static ForgeTypeId Megapascals { get; } = new ForgeTypeId("unit:megapascals");
        public static ForgeTypeId Celsius { get; } = new ForgeTypeId("unit:celsius");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("unit:cubicMeters");
        public static ForgeTypeId Tonnes { get; } = new ForgeTypeId("unit:tonnes");
        public static ForgeTypeId StationingMeters { get; } = new ForgeTypeId("unit:stationingMeters");
    }

    public enum DisplayUnitType
    {
        DUT_GENERAL
    }

    public static class UnitUtils
    {
        private const double FeetPerMeter = 1 / 0.3048;

        // Internal units: feet, radians, kelvin, kilograms (mass), seconds; moment kg·ft²/s², stress kg/(ft·s²), feet per second.
        private static readonly Dictionary<ForgeTypeId, Func<double, double>> s_toInternal = new Dictionary<ForgeTypeId, Func<double, double>>
        {
            { UnitTypeId.General, v => v },
            { UnitTypeId.Meters, v => v * FeetPerMeter },
            { UnitTypeId.StationingMeters, v => v * FeetPerMeter },
            { UnitTypeId.Degrees, v => v * Math.PI / 180 },
            { UnitTypeId.SquareMeters, v => v * FeetPerMeter * FeetPerMeter },
            { UnitTypeId.CubicMeters, v => v * FeetPerMeter * FeetPerMeter * FeetPerMeter },
            { UnitTypeId.Celsius, v => v + 273.15 },
            { UnitTypeId.Tonnes, v => v * 1000 },
            { UnitTypeId.KilonewtonMeters, v => v * 1000 * FeetPerMeter * FeetPerMeter },
            { UnitTypeId.KilometersPerHour, v => v * 1000 * FeetPerMeter / 3600 },
            { UnitTypeId.Megapascals, v => v * 1e6 / FeetPerMeter }
        };

        /// <summary>
        /// Only the eleven units in the table convert in this stub; Revit converts any measurable
        /// unit, so every other unit throws here.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || !s_toInternal.TryGetValue(unitTypeId, out Func<double, double> convert))
            {
                throw new ArgumentException("The unit is not a valid unit.", nameof(unitTypeId));
            }
            return convert(value);
        }
    }
}
