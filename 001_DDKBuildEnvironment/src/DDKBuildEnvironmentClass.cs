/*
 * Fills in the driver-kit build settings of the base BuildEnvironment from process environment
 * variables, checks that the named directories exist, and logs what it finds. SetBuildEnvironment
 * is the entry point. It first reads BASEDIR, which decides whether the helpers also print
 * messages to the console. It then passes one bool status through a fixed chain of helpers. Each
 * helper returns either the status it was given or false, so a single failed check makes the final
 * result false. Finally it sets the fixed pre-build, build and post-build command strings and the
 * log file names.
 */
using BuildEnvironmentPluginBaseClass;
using Microsoft.StaticDriverVerifier.StaticDV.ObjectModel;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DDKBuildEnvironment
{
    /// <summary>
    /// Build-environment plugin for a kit rooted at BASEDIR; the results are stored in the
    /// inherited properties, not in fields of this class.
    /// </summary>
    public class DDKBuildEnvironmentClass : BuildEnvironmentPluginBaseClass.BuildEnvironment
    {
        /// <summary>
        /// Shared by every helper below as the switch for console output; it is set to true only in
        /// SetBuildEnvironment, when the kit root is valid.
        /// </summary>
        private bool emitmessage = false;
        public bool EmitMessage
        {
            get { return emitmessage; }
            set { emitmessage = value; }
        }


        public override bool SetBuildEnvironment(bool nomodel)
        {
            bool status = true;

            //Determine DDK installation
            this.BuildEnvironmentRootPath = BuildEnvironment.ReadEnvironmentVriables("BASEDIR");
            // The root counts as valid only when it is non-empty, exists, and contains
            // bin\setenv.bat; SetBuildVariables repeats this test to decide the environment type.
            if (string.IsNullOrEmpty(this.BuildEnvironmentRootPath) == false && Directory.Exists(this.BuildEnvironmentRootPath) == true
                && File.Exists(this.BuildEnvironmentRootPath + @"\bin\setenv.bat") == true)
            {
                emitmessage = true;
            }
            // The KMDF include path is resolved before the status chain starts and never affects
            // the returned status.
            SetKmdfIncPathPublicRoot();

            // The SDV path must be read here before CheckSdvInstallPath tests it; swapping these
            // two calls would test an unset value.
            status = SetSdvEnvironment(status);
            status = CheckSdvInstallPath(status);

            status = GetBuildType(status);
            status = GetBuildArch(status);
            status = GetWdmIncPath(status);
            status = GetIfsIncPath(status);
            status = GetNtDdkIncPath(status);
            // This step sees the status produced by all earlier steps, so it clears status but
            // cannot restore it.
            status = SetBuildVariables(status, nomodel);

            // These command and log names are assigned whatever the status, so callers get them
            // even when the environment check failed.
            this.PreBuildCommandFile = "SDV_DDK.cmd pre";
            this.BuildCommand = @"build -j build -M 1 -c -z";
            this.PostBuildCommandFile = "SDV_DDK.cmd post";
            this.BuildLog = "build.log";
            this.BuildError = "Build.err";
            return status;
        }

        /// <summary>
        /// The IFS include path is required: an empty variable or a missing directory clears status
        /// and logs a warning.
        /// </summary>
        private bool GetIfsIncPath(bool status)
        {
            this.IfsPath = DDKBuildEnvironmentClass.GetIfsPath();
            if (string.IsNullOrEmpty(this.IfsPath) == false)
            {
                // Existence is tested on the lowercased, trimmed form, and that form is what gets
                // stored. For example, "C:\Kit\Inc\IFS " becomes "c:\kit\inc\ifs".
                if (Directory.Exists(this.IfsPath.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim()) == true)
                {
                    this.IfsPath = (this.IfsPath).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                    FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1142) + this.IfsPath);
                }
                else
                {
                    // Unlike the empty-variable case below, a missing directory is only logged
                    // here and is not printed to the console.
                    FileUtility.AppendToWarningLog(FileUtility.GetString(1020) + " Ifs path not found");
                    status = false;
                }
            }
            else
            {
                if (this.emitmessage)
                {
                    Console.WriteLine(FileUtility.GetString(385));
                }

                FileUtility.AppendToWarningLog(FileUtility.GetString(385));
                status = false;
            }
            return status;
        }

        private bool GetNtDdkIncPath(bool status)
        {
            this.NTDdkPath = DDKBuildEnvironmentClass.GetDdkIncPath();
            if (string.IsNullOrEmpty(this.NTDdkPath) == false)
            {
                // This check uses the value as read, without trimming; only a path that passes is
                // lowercased and trimmed.
                if (Directory.Exists(this.NTDdkPath) == true)
                {
                    this.NTDdkPath = (this.NTDdkPath).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                    FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1143) + this.NTDdkPath);
                }
                else
                {
                    if (this.emitmessage)
                    {
                        Console.WriteLine(FileUtility.GetString(193) + "{0}.", this.NTDdkPath);
                    }
                    FileUtility.AppendToWarningLog(FileUtility.GetString(193) + this.NTDdkPath);
                    // A missing or empty kit include path is logged as a warning and leaves the
                    // status as it came in, so this step never fails the environment, unlike the
                    // Ifs and Wdm paths.
                }
            }
            else
            {
                if (this.emitmessage)
                {
                    Console.WriteLine(FileUtility.GetString(194));
                }
                FileUtility.AppendToWarningLog(FileUtility.GetString(194));
            }
            return status;
        }

        /// <summary>
        /// The WDM include path is required. A missing directory goes to the error log, and an
        /// empty variable goes to the warning log; both clear status.
        /// </summary>
        private bool GetWdmIncPath(bool status)
        {
            this.WdmPath = DDKBuildEnvironmentClass.GetWdmPath();
            // For a valid path this adds an information entry with the value as read. The block
            // below adds a second entry with the lowercased, trimmed value.
            if (this.WdmPath != string.Empty && Directory.Exists(this.WdmPath) == true)
            {
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1010) + this.WdmPath);
            }

            if (string.IsNullOrEmpty(this.WdmPath) == false)
            {
                if (Directory.Exists(this.WdmPath.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim()) == true)
                {
                    this.WdmPath = (this.WdmPath).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                    FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1010) + this.WdmPath);
                }
                else
                {
                    if (this.emitmessage)
                    {
                        Console.WriteLine(FileUtility.GetString(191) + "{0}.", this.WdmPath);
                    }
                    FileUtility.AppendToErrorLog(FileUtility.GetString(191) + this.WdmPath);
                    status = false;
                }
            }
            else
            {
                if (this.emitmessage)
                {
                    Console.WriteLine(FileUtility.GetString(192));
                }
                FileUtility.AppendToWarningLog(FileUtility.GetString(192));
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Returns the raw DDK_INC_PATH value; GetNtDdkIncPath normalizes it and reports problems.
        /// </summary>
        private static string GetDdkIncPath()
        {
            return BuildEnvironment.ReadEnvironmentVriables("DDK_INC_PATH");
        }

        private static string GetIfsPath()
        {
            return BuildEnvironment.ReadEnvironmentVriables("IFSKIT_INC_PATH");
        }

        private static string GetWdmPath()
        {
            return BuildEnvironment.ReadEnvironmentVriables("WDM_INC_PATH");
        }

        /// <summary>
        /// An empty or missing DDKBUILDENV fails the environment. The error log entry is tied to
        /// the current working directory.
        /// </summary>
        private bool GetBuildType(bool status)
        {
            this.BuildType = BuildEnvironment.ReadEnvironmentVriables("DDKBUILDENV");
            if (string.IsNullOrEmpty(this.BuildType) == false)
            {
                // The build type is stored lowercased and trimmed, so later comparisons can treat
                // it as canonical.
                this.BuildType = (this.BuildType).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1135) + this.BuildType);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(6));
                if (this.emitmessage)
                {
                    Console.WriteLine(FileUtility.GetString(189));
                }
                status = false;
            }
            return status;

        }

        private bool GetBuildArch(bool status)
        {
            this.BuildArch = BuildEnvironment.ReadEnvironmentVriables("_BUILDARCH");
            // Only null counts as missing here. An empty _BUILDARCH passes, is stored as an empty
            // string, and leaves status unchanged.
            if (this.BuildArch != null)
            {
                this.BuildArch = (this.BuildArch).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1136) + this.BuildArch);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(4));
                if (this.emitmessage)
                {
                    Console.WriteLine(FileUtility.GetString(190));
                }
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Only records the SDV variable and passes status through unchanged; validation happens in
        /// CheckSdvInstallPath.
        /// </summary>
        private bool SetSdvEnvironment(bool status)
        {
            this.SdvInstallPath = BuildEnvironment.ReadEnvironmentVriables("SDV");
            return status;
        }

        private void SetKmdfIncPathPublicRoot()
        {
            this.KmdfIncludePath = BuildEnvironment.ReadEnvironmentVriables("KMDF_INC_PATH");
            // Falls back to WDF_ROOT when KMDF_INC_PATH is empty or not an existing directory. The
            // fallback value itself is not checked.
            if (string.IsNullOrEmpty(this.KmdfIncludePath) || Directory.Exists(this.KmdfIncludePath) == false)
            {
                this.KmdfIncludePath = BuildEnvironment.ReadEnvironmentVriables("WDF_ROOT");
            }
        }

        private bool SetBuildVariables(bool status, bool nomodel)
        {
            // ensure that one of the supported build environments is set
            // set build parameters

            if (string.IsNullOrEmpty(this.BuildEnvironmentRootPath) == false)
            {
                // A valid root marks the environment as "DDK". An invalid root logs a warning and
                // clears status.
                if (Directory.Exists(this.BuildEnvironmentRootPath) == true && File.Exists(this.BuildEnvironmentRootPath + @"\bin\setenv.bat") == true)
                {
                    this.BuildEnvironmentType = "DDK";
                }
                else
                {
                    FileUtility.AppendToWarningLog(FileUtility.GetString(277));
                    if (this.emitmessage)
                    {
                        Console.WriteLine(FileUtility.GetString(277));
                    }
                    status = false;
                }
            }
            else
            {
                // An empty root clears status without any log entry or console message.
                status = false;
            }
            return status;
        }


        private bool CheckSdvInstallPath(bool status)
        {
            // Both failures here print to the console whether or not emitmessage is set, as well
            // as writing to the error log.
            if (string.IsNullOrEmpty(this.SdvInstallPath))
            {
                Console.WriteLine(FileUtility.GetString(294));
                FileUtility.AppendToErrorLog(FileUtility.GetString(294));
                status = false;
            }
            else if (Directory.Exists(this.SdvInstallPath) == false)
            {
                Console.WriteLine(FileUtility.GetString(295));
                FileUtility.AppendToErrorLog(FileUtility.GetString(295));
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Prints the message only when emitmessage is set, then always ends the whole process with
        /// exit code -1, so nothing after a call to it runs.
        /// </summary>
        private void NoModelMessage()
        {
            if (this.emitmessage)
            {
                Console.WriteLine(FileUtility.GetString(1273));
            }
            Environment.Exit(-1);
        }

        /// <summary>
        /// Removes the driver-type probe files from the given directory. Each name is appended with
        /// a backslash, so directory is expected without a trailing separator.
        /// </summary>
        private static void CleanupDriverTypeFiles(string directory)
        {
            if (File.Exists(directory + @"\sdv_determine_driver_type.mak") == true)
            {
                // Attributes are reset to Normal before the .mak and .cmd files are deleted, so
                // that a read-only copy does not block File.Delete. The .log and .err files are
                // deleted without this step.
                File.SetAttributes(directory + @"\sdv_determine_driver_type.mak", FileAttributes.Normal);
                File.Delete(directory + @"\sdv_determine_driver_type.mak");
            }

            if (File.Exists(directory + @"\sdv_determine_driver_type.cmd") == true)
            {
                File.SetAttributes(directory + @"\sdv_determine_driver_type.cmd", FileAttributes.Normal);
                File.Delete(directory + @"\sdv_determine_driver_type.cmd");
            }

            if (File.Exists(directory + @"\sdv_DriverType.log") == true)
            {
                File.Delete(directory + @"\sdv_DriverType.log");
            }

            if (File.Exists(directory + @"\sdv_DriverType.err") == true)
            {
                File.Delete(directory + @"\sdv_DriverType.err");
            }
        }

        /// <summary>
        /// Scans lines for the SDV_KMDF_INC_PATH: marker. If several lines match, the last one
        /// wins. A null array or no match yields an empty string.
        /// </summary>
        private static string GetIncPath(string[] filecontents)
        {
            string result = string.Empty;
            if (filecontents != null)
            {
                foreach (string file in filecontents)
                {
                    // Replace strips every occurrence of the marker from the line, so any text
                    // before the marker is kept in the result.
                    if (file.Contains("SDV_KMDF_INC_PATH:")) { result = file.Replace("SDV_KMDF_INC_PATH:", string.Empty); }
                }
            }
            // Only this result is trimmed; GetOsmodel returns its value with surrounding
            // whitespace intact.
            return result.Trim();
        }

        /// <summary>
        /// Same scan as GetIncPath for the SDV_OSMODEL: marker: the last matching line wins, and
        /// null or no match gives an empty string.
        /// </summary>
        private static string GetOsmodel(string[] filecontents)
        {
            string result = string.Empty;
            if (filecontents != null)
            {
                foreach (string file in filecontents)
                {
                    if (file.Contains("SDV_OSMODEL:")) { result = file.Replace("SDV_OSMODEL:", string.Empty); }
                }
            }
            return result;
        }


    }
}
