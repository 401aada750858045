// Stand-in for the FT.NetNetLicenseBL licence library, which can't be had here. It always
// refuses: there is no licence server or licence file, and licensing can't be switched off.
using System;
using System.Collections.Generic;

namespace FT.NetNetLicenseBL
{
    public class Feature
    {
        public string FeatureName { get; set; }
        public string FeatureValue { get; set; }
    }

    public class LicenseVerifier
    {
        private readonly string strLicenseFilePath;

        public LicenseVerifier(string strLicenseFilePath, int iExpiryMessageDays, string strProductId, string strMachineKey)
        {
            this.strLicenseFilePath = strLicenseFilePath;
            LicenseFeatureList = new List<Feature>();
            LicenseExpiryMessage = string.Empty;
            ErrorMessage = string.Empty;
        }

        public List<Feature> LicenseFeatureList { get; private set; }
        public string LicenseExpiryMessage { get; private set; }
        public string ErrorMessage { get; private set; }

        public bool VerifyLicense(bool bCheckExpiry)
        {
            ErrorMessage = "License could not be verified: no licence server is available for " + strLicenseFilePath;
            return false;
        }

        public void CreateLicesningOffFeatureList()
        {
            throw new InvalidOperationException("Licensing can't be switched off: the licence check stays in force.");
        }
    }
}
