namespace BuildEnvironmentPluginBaseClass
{
    using System;

    /// <summary>
    /// Base class of the build-environment plug-ins: each one reads its build window's
    /// environment into these properties and reports whether that environment is complete.
    /// </summary>
    public abstract class BuildEnvironment
    {
        public string BuildEnvironmentRootPath { get; set; }

        public string SdvInstallPath { get; set; }

        public string KmdfIncludePath { get; set; }

        public string PublicRoot { get; set; }

        public string BuildType { get; set; }

        public string BuildArch { get; set; }

        public string WdmPath { get; set; }

        public string IfsPath { get; set; }

        public string NTDdkPath { get; set; }

        public string BuildEnvironmentType { get; set; }

        public string PreBuildCommandFile { get; set; }

        public string BuildCommand { get; set; }

        public string PostBuildCommandFile { get; set; }

        public string BuildLog { get; set; }

        public string BuildError { get; set; }

        /// <summary>
        /// Reads the build environment into the properties.
        /// </summary>
        /// <param name="nomodel">true to pass /nomodel to sdv</param>
        /// <returns>true when every step found what it needs</returns>
        public abstract bool SetBuildEnvironment(bool nomodel);

        /// <summary>
        /// Gets the value of an environment variable, or null when it is not set.
        /// </summary>
        /// <param name="name">name of the variable</param>
        /// <returns>the value, or null</returns>
        public static string ReadEnvironmentVriables(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }
    }
}
