// Replacement for the exchange-file reader: the parameter types of the exchange's properties.
namespace IWBridge
{
    public enum IWParameterType
    {
        None,
        String,
        Int,
        Bool,
        Angle,
        Area,
        Length,
        Moment,
        Speed,
        Stress,
        Temperature,
        Volume,
        Weight,
        Stationing,
        UserVisibleInt,
        IW_CHAR,
        IW_INTEGER
    }
}
