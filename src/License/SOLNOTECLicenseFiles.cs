namespace SOLNOTEC.License {

    public static class SOLNOTECLicenseFiles {
        /// <summary>
        /// True in a development (Debug) build of the driver, false in a Release build.
        /// </summary>
        public static bool isDevelopment() {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}
