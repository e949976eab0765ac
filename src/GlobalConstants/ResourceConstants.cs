/*
 * Holds the assembly version and file version strings as matching compile-time constants.
 */
namespace GlobalConstants
{
    class ResourceConstants
    {
        public const string ASSEMBLY_VERSION = "27.0.1.0";
        public const string ASSEMBLY_FILE_VERSION = "27.0.1.0";
    }
}
