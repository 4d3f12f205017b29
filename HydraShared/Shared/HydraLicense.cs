/*
 * Process-wide license state: whether licensed, and until when.
 */
namespace HydraShared.HydraLicense
{
    public static class ProductInteractionHydra
    {
        public static bool IsLicensed { get; set; }
        public static DateTime ValidTo { get; set; }
    }
}
