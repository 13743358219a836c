// Stand-in for the maker's activation library: it holds no activation.
// IsValid is never true, and License is null unless a test's own call sets it.
using System;

namespace OBDAFEN.ActivationControls
{
    public static class vmLicenseVerification
    {
        public static bool IsValid
        {
            get { return false; }
        }

        public static vmLicense License { get; set; }
    }

    public class vmLicense
    {
        public DateTime CreateDateTime { get; set; }
    }
}
