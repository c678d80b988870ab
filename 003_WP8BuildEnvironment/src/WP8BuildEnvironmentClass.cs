/*
 * Reads build settings from process environment variables, checks that the paths they name exist,
 * and stores them in inherited properties for a later build run. SetBuildEnvironment first
 * requires a root path holding tools\razzle.cmd, then calls the private steps in a fixed order. It
 * threads one status flag through them: each step gets the current flag and returns it unchanged
 * or false. It then sets the pre-build, build and post-build commands and the log and error file
 * names, even when a step failed. The steps log what they found or why they failed.
 */
namespace WP8BuildEnvironment
{
    #region "Using Directives"

    using System;
    using System.Globalization;
    using System.Text;
    using Microsoft.StaticDriverVerifier.StaticDV.ObjectModel;

    #endregion

    /// <summary>
    ///  Runs Build command
    /// </summary>
    public class WP8BuildEnvironmentClass : BuildEnvironmentPluginBaseClass.BuildEnvironment
    {
        /// <summary>
        /// Sets the environment required to execute build for given driver(s)
        /// </summary>
        /// <param name="nomodel">bool to use default model instead of inferring driver type</param>
        /// <returns>true on success, false otherwise</returns>
        public override bool SetBuildEnvironment(bool nomodel)
        {
            bool status = true;

            this.BuildEnvironmentRootPath = ReadEnvironmentVriables("SDXROOT");
            // An empty root, or no razzle.cmd under it, ends the method before any other step
            // runs, so no other property is set.
            if (string.IsNullOrEmpty(this.BuildEnvironmentRootPath) || !System.IO.File.Exists(this.BuildEnvironmentRootPath + "\\tools\\razzle.cmd"))
            {
                return false;
            }

            // This step never changes status; its result is stored without an existence check on
            // the fallback.
            this.SetKmdfIncPath();
            status &= this.SetPublicRoot(status);
            // Runs even when SetPublicRoot already failed, so the install path check below still
            // logs; status only goes from true to false, never back.
            status &= this.SetSdvEnvironment(status);
            // Must follow SetSdvEnvironment, which is the only place SdvInstallPath is filled in.
            status &= this.CheckSdvInstallPath(status);
            status &= this.GetBuildType(status);
            status &= this.GetBuildArch(status);
            status &= this.SetHeaderPaths(status);
            status &= this.SetBuildVariables(status, nomodel);

            this.PreBuildCommandFile = "SDV_WP8.cmd pre";
            this.BuildCommand = "build -c -z";
            this.PostBuildCommandFile = "SDV_WP8.cmd post";
            // These names come from the process environment, not from BuildType or BuildArch.
            // Windows variable lookup ignores case, so %_BuildType% is the same variable as
            // _buildtype. With _TGTOS=wp, _TGTCPU=arm and _BuildType=fre this gives
            // build.wp.armfre.log. An unset variable stays as literal %name% text.
            this.BuildLog = Environment.ExpandEnvironmentVariables("build.%_TGTOS%.%_TGTCPU%%_BuildType%.log");
            this.BuildError = Environment.ExpandEnvironmentVariables("build.%_TGTOS%.%_TGTCPU%%_BuildType%.err");

            return status;
        }

        /// <summary>
        /// Sets the Static Driver Verifier Environment
        /// </summary>
        /// <param name="status">status of the sub task</param>
        /// <returns>true on success, false otherwise</returns>
        private bool SetSdvEnvironment(bool status)
        {
            // Only stores the value; CheckSdvInstallPath tests it, and this step always passes
            // status through.
            this.SdvInstallPath = ReadEnvironmentVriables("SDV");
            return status;
        }

        private void SetKmdfIncPath()
        {
            // Falls back to WDF_ROOT when KMDF_INC_PATH is empty or not an existing directory.
            this.KmdfIncludePath = ReadEnvironmentVriables("KMDF_INC_PATH");
            if (string.IsNullOrEmpty(this.KmdfIncludePath) || !System.IO.Directory.Exists(this.KmdfIncludePath))
            {
                this.KmdfIncludePath = ReadEnvironmentVriables("WDF_ROOT");
            }
        }

        private bool SetPublicRoot(bool status)
        {
            this.PublicRoot = ReadEnvironmentVriables("PUBLIC_ROOT");
            if (!string.IsNullOrEmpty(this.PublicRoot))
            {
                // Normalised with the invariant culture: " D:\Public " becomes "d:\public" before
                // it is logged.
                this.PublicRoot = this.PublicRoot.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                this.PublicRoot = this.PublicRoot.Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1134) + this.PublicRoot);
            }
            else
            {
                // A missing value is logged against the current directory and turns status false.
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(5));
                status = false;
            }

            return status;
        }

        private bool GetBuildType(bool status)
        {
            this.BuildType = ReadEnvironmentVriables("_buildtype");

            if (!string.IsNullOrEmpty(this.BuildType))
            {
                this.BuildType = this.BuildType.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1135) + this.BuildType);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(6));
                status = false;
            }

            return status;
        }

        private bool GetBuildArch(bool status)
        {
            this.BuildArch = ReadEnvironmentVriables("_buildarch");

            // Only null counts as missing here, so an empty value is kept, lower-cased and logged
            // as found.
            if (this.BuildArch != null)
            {
                this.BuildArch = this.BuildArch.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Trim();
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1136) + this.BuildArch);
            }
            else
            {
                FileUtility.AppendToErrorLog(Environment.CurrentDirectory, FileUtility.GetString(4));
                status = false;
            }

            return status;
        }

        private bool SetBuildVariables(bool status, bool nomodel)
        {
            string pluginMak = FileUtility.EnvironmentRead("SDV_PLUGIN_MAK");
            // BuildEnvironmentType is set only when the root is an existing directory. An empty
            // root fails without a log line, though SetBuildEnvironment has already returned false
            // earlier in that case.
            if (!string.IsNullOrEmpty(this.BuildEnvironmentRootPath))
            {
                if (System.IO.Directory.Exists(this.BuildEnvironmentRootPath))
                {
                    this.BuildEnvironmentType = "WP8";
                }
                else
                {
                    FileUtility.AppendToWarningLog(FileUtility.GetString(277));
                    status = false;
                }
            }
            else
            {
                status = false;
            }

            return status;
        }

        private bool CheckSdvInstallPath(bool status)
        {
            // The empty and non-existent cases get different messages, and each message goes to
            // both the console and the error log.
            if (string.IsNullOrEmpty(this.SdvInstallPath))
            {
                Console.WriteLine(FileUtility.GetString(294));
                FileUtility.AppendToErrorLog(FileUtility.GetString(294));
                status = false;
            }
            else if (!System.IO.Directory.Exists(this.SdvInstallPath))
            {
                Console.WriteLine(FileUtility.GetString(295));
                FileUtility.AppendToErrorLog(FileUtility.GetString(295));
                status = false;
            }

            return status;
        }

        private void NoModelMessage()
        {
            Console.WriteLine(FileUtility.GetString(1273));
            // Ends the whole process with exit code -1, so nothing after a call to this method
            // runs.
            Environment.Exit(-1);
        }

        private static void CleanupDriverTypeFiles(string directory)
        {
            // The .mak and .cmd files get Normal attributes first, because File.Delete throws on a
            // read-only file. The .log and .err files are deleted as they are. Any of the four
            // that is absent is skipped.
            if (System.IO.File.Exists(directory + "\\sdv_determine_driver_type.mak"))
            {
                System.IO.File.SetAttributes(directory + "\\sdv_determine_driver_type.mak", System.IO.FileAttributes.Normal);
                System.IO.File.Delete(directory + "\\sdv_determine_driver_type.mak");
            }

            if (System.IO.File.Exists(directory + "\\sdv_determine_driver_type.cmd"))
            {
                System.IO.File.SetAttributes(directory + "\\sdv_determine_driver_type.cmd", System.IO.FileAttributes.Normal);
                System.IO.File.Delete(directory + "\\sdv_determine_driver_type.cmd");
            }

            if (System.IO.File.Exists(directory + "\\sdv_DriverType.log"))
            {
                System.IO.File.Delete(directory + "\\sdv_DriverType.log");
            }

            if (System.IO.File.Exists(directory + "\\sdv_DriverType.err"))
            {
                System.IO.File.Delete(directory + "\\sdv_DriverType.err");
            }
        }

        /// <summary>
        /// Gets the include path from file contents
        /// </summary>
        /// <param name="filecontents">Contents of the file read</param>
        /// <returns>Include path</returns>
        private static string GetIncPath(string[] filecontents)
        {
            string string1 = string.Empty;
            if (filecontents != null)
            {
                foreach (string line in filecontents)
                {
                    // The last matching line wins. Every occurrence of the marker is removed from
                    // it, not just a leading one.
                    if (line.Contains("SDV_KMDF_INC_PATH:"))
                    {
                        string1 = line.Replace("SDV_KMDF_INC_PATH:", string.Empty);
                    }
                }
            }

            // Trimmed, so "SDV_KMDF_INC_PATH: c:\inc" gives "c:\inc". Null input or no match gives
            // an empty string.
            return string1.Trim();
        }

        /// <summary>
        /// Gets the OS model field from the filecontents
        /// </summary>
        /// <param name="filecontents">content for determining OSMODEL</param>
        /// <returns>string representing the OS model field</returns>
        private static string GetOsmodel(string[] filecontents)
        {
            string string1 = string.Empty;
            if (filecontents != null)
            {
                foreach (string line in filecontents)
                {
                    if (line.Contains("SDV_OSMODEL:"))
                    {
                        // Unlike GetIncPath, the result is not trimmed, so "SDV_OSMODEL: wdm"
                        // gives " wdm" with its leading space.
                        string1 = line.Replace("SDV_OSMODEL:", string.Empty);
                    }
                }
            }

            return string1;
        }

        private string GetDdkIncPath()
        {
            // Returns the raw value with no existence check; SetPathFromEnvironment checks it as
            // the second choice.
            return ReadEnvironmentVriables("DDK_INC_PATH");
        }

        private string GetIfsPath()
        {
            return ReadEnvironmentVriables("IFSKIT_INC_PATH");
        }

        private string GetWdmIncPath()
        {
            return ReadEnvironmentVriables("WDM_INC_PATH");
        }

        private bool SetHeaderPaths(bool status)
        {
            // The path under %SDXROOT% is preferred, and the WDM_INC_PATH variable is the
            // fallback.
            string wdmPath = Environment.ExpandEnvironmentVariables(@"%SDXROOT%\public\coresystem\ddk\inc\wdm");
            this.WdmPath = this.SetPathFromEnvironment(wdmPath, this.GetWdmIncPath());
            this.NTDdkPath = this.SetPathFromEnvironment(Environment.ExpandEnvironmentVariables(@"%SDXROOT%\public\CoreSystem\ddk\inc\"), this.GetDdkIncPath());

            // Both paths are resolved before this test, so a failure on either still logs warnings
            // for both.
            if (string.IsNullOrEmpty(this.WdmPath) || string.IsNullOrEmpty(this.NTDdkPath))
            {
                status = false;
            }

            return status;
        }

        private string SetPathFromEnvironment(string path, string path2)
        {
            // The first existing directory wins and is logged. Directory.Exists is false for null
            // or empty input, so an unset fallback is simply passed over.
            if (System.IO.Directory.Exists(path))
            {
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1141) + path);
                return path;
            }
            else if (System.IO.Directory.Exists(path2))
            {
                FileUtility.AppendToInformationLog(FileUtility.GetString(1020) + FileUtility.GetString(1141) + path2);
                return path2;
            }

            // Neither candidate exists; both are reported, and the empty return is what
            // SetHeaderPaths treats as failure.
            this.WarnOnPath(path, path2);

            return string.Empty;
        }

        /// <summary>
        /// Writes the given paths to log file and console
        /// </summary>
        /// <param name="headerPath">path to be written</param>
        /// <param name="headerPath2">second path to be written</param>
        private void WarnOnPath(string headerPath, string headerPath2)
        {
            FileUtility.AppendToErrorLog(FileUtility.GetString(191) + headerPath);
            // The {0} placeholder puts the path after the message text and ends the line with a
            // period.
            Console.WriteLine(FileUtility.GetString(191) + "{0}.", headerPath);

            FileUtility.AppendToErrorLog(FileUtility.GetString(191) + headerPath2);
            Console.WriteLine(FileUtility.GetString(191) + "{0}.", headerPath2);
        }
    }
}
