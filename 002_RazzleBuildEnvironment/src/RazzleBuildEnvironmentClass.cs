namespace RazzleBuildEnvironment
{
    using System;
    using System.Globalization;
    using System.IO;
    using Microsoft.StaticDriverVerifier.StaticDV.ObjectModel;

    /// <summary>
    /// This subclass is where the building of the driver will happen.
    /// It should include all the specific environment variables for the specific driver.
    /// </summary>
    public class RazzleBuildEnvironmentClass : BuildEnvironmentPluginBaseClass.BuildEnvironment
    {
        /// <summary>
        /// Lets plug-in emit messages
        /// </summary>
        private bool emitmessage;

        /// <summary>
        /// Gets or sets a value indicating whether EmitMessage.
        /// </summary>
        public bool EmitMessage
        {
            get
            {
                return this.emitmessage;
            }

            set
            {
                this.emitmessage = value;
            }
        }

        /// <summary>
        /// Sets the build environment for the driver.
        /// </summary>
        /// <param name="nomodel">true to pass /nomodel to sdv</param>
        /// <returns>bool for status</returns>
        public override bool SetBuildEnvironment(bool nomodel)
        {
            // success status
            bool status = true;

            // SDXROOT must name a folder holding tools\razzle.cmd; otherwise the method returns
            // false at once, before any property below is set and before anything is logged.
            this.BuildEnvironmentRootPath = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("SDXROOT");
            if (!string.IsNullOrEmpty(this.BuildEnvironmentRootPath) && File.Exists(this.BuildEnvironmentRootPath + "\\tools\\razzle.cmd"))
            {
                // set local verbosity to emit messages
                this.EmitMessage = true;
            }
            else
            {
                // Only this early exit returns false without setting the build commands and log
                // names; every later failure still sets them and reports through the returned
                // status.
                return false;
            }

            // Runs before EmitMessage could matter and never affects status, so an unset include
            // path is not reported here.
            this.SetKmdfIncPath();

            // set the PUBLIC_ROOT environment variable
            status = this.SetPublicRoot(status);

            // read the SDV Environment
            status = this.SetSdvEnvironment(status);

            // read SDV environment and check if install path exists
            // Note: watch the order of setting # some variables dependent on others
            status = this.CheckSdvInstallPath(status);

            // what type of build is it?
            status = this.GetBuildType(status);

            // what is the architecture for the build?
            status = this.GetBuildArch(status);

            // sets up the paths to headers wdm, ddk and ifs
            status = this.SetHeaderPaths(status);

            // sets the build environment type
            status = this.SetBuildVariables(status, nomodel);

            // Used to output the pre commands
            this.PreBuildCommandFile = "SDV_RAZZLE.cmd pre";

            // Used to execute for the build
            this.BuildCommand = "build -j build -M 1 -c -z";

            // Used for post build commands, removal of log files etc.
            this.PostBuildCommandFile = "SDV_RAZZLE.cmd post";
            this.BuildLog = "build.log";
            this.BuildError = "Build.err";
            return status;
        }

        /// <summary>
        /// Set the environment for sdv
        /// </summary>
        /// <param name="status">pass in and out success or false</param>
        /// <returns>true on success</returns>
        private bool SetSdvEnvironment(bool status)
        {
            this.SdvInstallPath = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("SDV");
            return status;
        }

        private void SetKmdfIncPath()
        {
            this.KmdfIncludePath = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("KMDF_INC_PATH");
            // The fallback to WDF_ROOT is not checked for existence, so KmdfIncludePath may still
            // be empty or name a missing folder.
            if (String.IsNullOrEmpty(this.KmdfIncludePath) || !Directory.Exists(this.KmdfIncludePath))
            {
                // fall back to the wdf root
                this.KmdfIncludePath = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("WDF_ROOT");
            }
        }

        /// <summary>
        /// Checks for the PUBLIC_ROOT environment variables to set path
        /// </summary>
        /// <param name="status">true for success; false for fail</param>
        /// <returns>pass in and out status of true or false</returns>
        private bool SetPublicRoot(bool status)
        {
            this.PublicRoot = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("PUBLIC_ROOT");
            if (!string.IsNullOrEmpty(this.PublicRoot))
            {
                // all lower case is makefile tradition
                this.PublicRoot = this.PublicRoot.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                // The value was already trimmed on the line above, so this second trim changes
                // nothing.
                this.PublicRoot = this.PublicRoot.Trim();

                // The information log gets the joined text of strings 1020 and 1134 followed by
                // the lower-cased path.
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1134) + this.PublicRoot);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(5));
                if (this.EmitMessage)
                {
                    Console.WriteLine(FileUtility.GetString(188));
                }

                // The error is recorded but the method still returns, so the later steps run and
                // add their own messages to the logs.
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Set the build type from the razzle environment
        /// </summary>
        /// <param name="status">status in for success</param>
        /// <returns>status out</returns>
        private bool GetBuildType(bool status)
        {
            // NOTE: we use build.type in the makefile, this is the raw type, versus $(buildType) which gives a string translates
            this.BuildType = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("build.type");
            // An empty value counts as missing here, unlike in GetBuildArch.
            if (!string.IsNullOrEmpty(this.BuildType))
            {
                this.BuildType = this.BuildType.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1135) + this.BuildType);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(6));
                if (this.EmitMessage)
                {
                    Console.WriteLine(FileUtility.GetString(189));
                }

                status = false;
            }

            return status;
        }

        /// <summary>
        /// Determines the build architechture
        /// </summary>
        /// <param name="status">pass in and out success or failure</param>
        /// <returns>true for success and false for failure</returns>
        private bool GetBuildArch(bool status)
        {
            this.BuildArch = BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("build.arch");
            // Only null is rejected, so an empty build.arch is lower-cased, logged and kept as
            // success; GetBuildType treats empty as a failure.
            if (this.BuildArch != null)
            {
                this.BuildArch = this.BuildArch.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1136) + this.BuildArch);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(4));
                if (this.EmitMessage)
                {
                    Console.WriteLine(FileUtility.GetString(190));
                }

                status = false;
            }

            return status;
        }

        /// <summary>
        /// Sets various build variables for the building of the driver
        /// This level sets up the RazzleBuildEnvironment Extension
        /// </summary>
        /// <param name="status">status passed in ture or fasle</param>
        /// <param name="nomodel">indicates building a model or not</param>
        /// <returns>bool sucess or fail</returns>
        private bool SetBuildVariables(bool status, bool nomodel)
        {
            // makType and nomodel are never read in this method, so SDV_PLUGIN_MAK does not change
            // the result.
            string makType = FileUtility.EnvironmentRead("SDV_PLUGIN_MAK");

            if (!string.IsNullOrEmpty(this.BuildEnvironmentRootPath))
            {
                // This repeats the razzle.cmd check from SetBuildEnvironment, which has already
                // returned false when the check fails, so in that flow the else branch is not
                // reached.
                if (Directory.Exists(this.BuildEnvironmentRootPath) && File.Exists(this.BuildEnvironmentRootPath + "\\tools\\razzle.cmd"))
                {
                    // BuildEnvironmentType is set only on success; on failure it keeps its earlier
                    // value.
                    this.BuildEnvironmentType = "RAZZLE";
                }
                else
                {
                    FileUtility.AppendToWarningLog(FileUtility.GetString(277));
                    if (this.EmitMessage)
                    {
                        Console.WriteLine(FileUtility.GetString(277));
                    }

                    status = false;
                }
            }
            else
            {
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Checks to see if the installation path for SDV exists
        /// </summary>
        /// <param name="status">Failure or success; success is true</param>
        /// <returns>Failure or success; success is true</returns>
        private bool CheckSdvInstallPath(bool status)
        {
            // A missing value and a missing folder log different messages (294 and 295), and both
            // messages are written to the console even when EmitMessage is false.
            if (string.IsNullOrEmpty(this.SdvInstallPath))
            {
                Console.WriteLine(FileUtility.GetString(294));
                FileUtility.AppendToErrorLog(FileUtility.GetString(294));
                status = false;
            }
            else if (!Directory.Exists(this.SdvInstallPath))
            {
                Console.WriteLine(FileUtility.GetString(295));
                FileUtility.AppendToErrorLog(FileUtility.GetString(295));
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Warn the emit message point of no model
        /// </summary>
        private void NoModelMessage()
        {
            // Exits the process with code -1 whether or not the message was shown, so the caller
            // never gets control back.
            if (this.EmitMessage)
            {
                Console.WriteLine(FileUtility.GetString(1273));
            }

            Environment.Exit(-1);
        }

        /// <summary>
        /// Remove temporary files that are in the directory
        /// </summary>
        /// <param name="directory">Passed in build directory</param>
        private static void CleanupDriverTypeFiles(string directory)
        {
            // The attribute is reset before deleting because File.Delete throws on a read-only
            // file; the .log and .err files below get no such reset.
            if (File.Exists(directory + "\\sdv_determine_driver_type.mak"))
            {
                File.SetAttributes(directory + "\\sdv_determine_driver_type.mak", FileAttributes.Normal);
                File.Delete(directory + "\\sdv_determine_driver_type.mak");
            }

            if (File.Exists(directory + "\\sdv_determine_driver_type.cmd"))
            {
                File.SetAttributes(directory + "\\sdv_determine_driver_type.cmd", FileAttributes.Normal);
                File.Delete(directory + "\\sdv_determine_driver_type.cmd");
            }

            if (File.Exists(directory + "\\sdv_DriverType.log"))
            {
                File.Delete(directory + "\\sdv_DriverType.log");
            }

            if (File.Exists(directory + "\\sdv_DriverType.err"))
            {
                File.Delete(directory + "\\sdv_DriverType.err");
            }
        }

        /// <summary>
        /// Parses individual line to get the valid KMDF Inc Path
        /// </summary>
        /// <param name="filecontents">file contents</param>
        /// <returns>values for the include path</returns>
        private static string GetIncPath(string[] filecontents)
        {
            string incpath = string.Empty;
            if (null != filecontents)
            {
                // When several lines hold the key, the last one wins. The key is removed anywhere
                // in the line, so "x SDV_KMDF_INC_PATH: c:\inc" becomes "x  c:\inc" before the
                // trim.
                foreach (string str in filecontents)
                {
                    if (str.Contains("SDV_KMDF_INC_PATH:"))
                    {
                        incpath = str.Replace("SDV_KMDF_INC_PATH:", string.Empty);
                    }
                }
            }

            // Returns an empty string for null input or when no line matches.
            return incpath.Trim();
        }

        /// <summary>
        /// Gets the OS model from property file
        /// </summary>
        /// <param name="filecontents">file contents</param>
        /// <returns>string with value</returns>
        private static string GetOsmodel(string[] filecontents)
        {
            string osmodel = string.Empty;
            if (null != filecontents)
            {
                foreach (string str in filecontents)
                {
                    if (str.Contains("SDV_OSMODEL:"))
                    {
                        // Unlike GetIncPath the result is not trimmed, so "SDV_OSMODEL: wdm"
                        // returns " wdm" with its leading space.
                        osmodel = str.Replace("SDV_OSMODEL:", string.Empty);
                    }
                }
            }

            return osmodel;
        }

        /// <summary>
        /// Gets the Ddk Inc Path
        /// </summary>
        /// <returns>the value of ddk path</returns>
        private string GetDdkIncPath()
        {
            return BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("DDK_INC_PATH");
        }

        /// <summary>
        /// Gets the Ifs Path
        /// </summary>
        /// <returns>the value of ifs path</returns>
        private string GetIfsPath()
        {
            return BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("IFSKIT_INC_PATH");
        }

        /// <summary>
        /// Gets the Wdm from the environment
        /// </summary>
        /// <returns>the value of wdm path</returns>
        private string GetWdmIncPath()
        {
            return BuildEnvironmentPluginBaseClass.BuildEnvironment.ReadEnvironmentVriables("WDM_INC_PATH");
        }

        /// <summary>
        /// Set the the header paths
        /// </summary>
        /// <param name="status">true is success; false is failure</param>
        /// <returns>true is success; false is failure</returns>
        private bool SetHeaderPaths(bool status)
        {
            // Each header folder under PUBLIC_ROOT is tried before its environment variable. If
            // PUBLIC_ROOT was missing, the first candidate becomes a bare relative path such as
            // "\ddk\inc\wdm".
            this.WdmPath = this.SetPathFromEnvironment(this.PublicRoot + "\\ddk\\inc\\wdm", this.GetWdmIncPath());
            this.IfsPath = this.SetPathFromEnvironment(this.PublicRoot + "\\ifskit\\inc", this.GetIfsPath());
            this.NTDdkPath = this.SetPathFromEnvironment(this.PublicRoot + "\\ddk\\inc", this.GetDdkIncPath());

            // Check if Path Variables are set
            if (string.IsNullOrEmpty(this.WdmPath) || string.IsNullOrEmpty(this.IfsPath) || string.IsNullOrEmpty(this.NTDdkPath))
            {
                // Any one of the three header folders missing makes the whole step fail, but the
                // others keep whatever was found.
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Returns the first of the two folders that exists, path ahead of path2, or an empty
        /// string when neither does. Directory.Exists returns false for null or empty input, so an
        /// unset variable simply falls through.
        /// </summary>
        private string SetPathFromEnvironment(string path, string path2)
        {
            if (Directory.Exists(path))
            {
                // Found folders are always logged as information, whether or not EmitMessage is
                // set.
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1141) + path);
                return path;
            }
            if (Directory.Exists(path2))
            {
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1141) + path2);
                return path2;
            }
            else
            {
                // Error logging for a missing header folder happens only when EmitMessage is true;
                // otherwise the caller learns of it only through the empty result.
                this.WarnOnPath(path, path2);
            }
            return string.Empty;
        }

        private void WarnOnPath(string headerPath, string headerPath2)
        {
            if (this.EmitMessage)
            {
                FileUtility.AppendToErrorLog(FileUtility.GetString(191) + headerPath);
                // The "{0}." format adds a full stop after the path on the console; the error log
                // line has none.
                Console.WriteLine(FileUtility.GetString(191) + "{0}.", headerPath);
                FileUtility.AppendToErrorLog(FileUtility.GetString(191) + headerPath2);
                Console.WriteLine(FileUtility.GetString(191) + "{0}.", headerPath2);
            }
        }
    }
}
