namespace WVDStarter.Models
{
    /// <summary>
    /// Values of the setting config:featureMode (WVD.FeatureMode): which sources a refresh reads.
    /// Wvd is the WVD broker (v1), Wvd2 the ARM based WVD (v2) and Rds the VMs tagged RDS.User.
    /// </summary>
    public static class FeatureModes
    {
        public const int WvdOnly = 0;
        public const int Wvd2Only = 1;
        public const int Wvd_Wvd2 = 2;
        public const int Rds_Only = 3;
        public const int Wvd_Rds = 4;
        public const int Wvd2_Rds = 5;
        public const int Wvd_Wvd2_Rds = 6;
    }
}
