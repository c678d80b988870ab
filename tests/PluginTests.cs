/*
 * Exercises the DDK, Razzle and WP8 build-environment plug-ins by setting environment variables
 * and creating folders under a fresh temporary root. Each test then checks what
 * SetBuildEnvironment returned, the properties it filled and the messages it appended to the logs.
 * The constructor clears every variable in Variables and makes the root the current folder;
 * Dispose restores the folder, clears the variables again and deletes the root, so each test
 * starts from an empty environment. The Complete helpers lay out an environment a plug-in accepts,
 * and tests then remove or break one piece of it.
 */
using System;
using System.IO;
using DDKBuildEnvironment;
using Microsoft.StaticDriverVerifier.StaticDV.ObjectModel;
using RazzleBuildEnvironment;
using WP8BuildEnvironment;
using Xunit;

// The plug-in tests set environment variables and the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the plug-ins on environments laid out in a temporary folder, which is also the current
    /// folder, so the logs land there.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Every variable any test sets. The constructor and Dispose clear only these, so a
        /// variable left off this list would carry over from one test into the next.
        /// </summary>
        private static readonly string[] Variables =
        {
            "BASEDIR", "SDXROOT", "SDV", "PUBLIC_ROOT", "KMDF_INC_PATH", "WDF_ROOT", "WDM_INC_PATH", "IFSKIT_INC_PATH",
            "DDK_INC_PATH", "DDKBUILDENV", "_BUILDARCH", "build.type", "build.arch", "_buildtype", "_buildarch",
            "_TGTOS", "_TGTCPU", "_BuildType",
        };

        /// <summary>
        /// Captured before the constructor changes the current folder, so Dispose can put it back.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;

        // Lower case, as the plug-ins lower-case the folders before they look for them.
        private readonly string root = Path.Combine(Path.GetTempPath(), "sdvtest" + Guid.NewGuid().ToString("N"));

        public PluginTests()
        {
            foreach (string name in Variables)
            {
                // Setting a variable to null removes it from the process environment.
                Environment.SetEnvironmentVariable(name, null);
            }
            // Folder(string.Empty) creates the root itself and returns its full path.
            Environment.CurrentDirectory = Folder(string.Empty);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = this.oldDirectory;
            foreach (string name in Variables)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            // The recursive delete removes the logs and every folder the helpers made; it runs
            // only after the current folder has moved off root.
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void DdkSetsACompleteEnvironment()
        {
            CompleteDdk();
            DDKBuildEnvironmentClass ddk = new DDKBuildEnvironmentClass();

            // The expectations trace back to CompleteDdk: DDKBUILDENV CHK is expected as chk,
            // _BUILDARCH x86 as x86, and the header paths are the three folders it created.
            Assert.True(ddk.SetBuildEnvironment(false));
            Assert.Equal("DDK", ddk.BuildEnvironmentType);
            Assert.Equal(Path.Combine(this.root, "wdm"), ddk.WdmPath);
            Assert.Equal(Path.Combine(this.root, "ifs"), ddk.IfsPath);
            Assert.Equal(Path.Combine(this.root, "ddkinc"), ddk.NTDdkPath);
            Assert.Equal("chk", ddk.BuildType);
            Assert.Equal("x86", ddk.BuildArch);
            Assert.Equal("SDV_DDK.cmd pre", ddk.PreBuildCommandFile);
            Assert.Equal("build -j build -M 1 -c -z", ddk.BuildCommand);
            Assert.Equal("SDV_DDK.cmd post", ddk.PostBuildCommandFile);
            Assert.Equal("build.log", ddk.BuildLog);
            Assert.Equal("Build.err", ddk.BuildError);
        }

        [Fact]
        public void DdkFailsOnAMissingWdmFolder()
        {
            CompleteDdk();
            // This path is never created; the expected log line is message 191 followed directly
            // by the path.
            string missing = Path.Combine(this.root, "nowdm");
            Environment.SetEnvironmentVariable("WDM_INC_PATH", missing);

            Assert.False(new DDKBuildEnvironmentClass().SetBuildEnvironment(false));
            Assert.Contains(FileUtility.GetString(191) + missing, Log("error.log"));
        }

        [Fact]
        public void DdkKitIncludePathLeavesTheStatusAsItCame()
        {
            CompleteDdk();
            // With DDK_INC_PATH unset the run still succeeds, and message 194 goes to warning.log.
            Environment.SetEnvironmentVariable("DDK_INC_PATH", null);
            Assert.True(new DDKBuildEnvironmentClass().SetBuildEnvironment(false));
            Assert.Contains(FileUtility.GetString(194), Log("warning.log"));

            // An earlier failure survives the kit include step.
            Environment.SetEnvironmentVariable("SDV", null);
            // With SDV unset as well the result is false and message 294 is logged.
            Assert.False(new DDKBuildEnvironmentClass().SetBuildEnvironment(false));
            Assert.Contains(FileUtility.GetString(294), Log("error.log"));
            // A kit include folder that does not exist also leaves the result false while SDV is
            // still unset.
            Environment.SetEnvironmentVariable("DDK_INC_PATH", Path.Combine(this.root, "noddkinc"));
            Assert.False(new DDKBuildEnvironmentClass().SetBuildEnvironment(false));
        }

        [Fact]
        public void RazzleSetsACompleteEnvironment()
        {
            string publicRoot = CompleteRazzle();
            RazzleBuildEnvironmentClass razzle = new RazzleBuildEnvironmentClass();

            // The header paths are expected as PUBLIC_ROOT plus suffixes joined with backslashes;
            // build.type fre and build.arch amd64 from CompleteRazzle come back unchanged.
            Assert.True(razzle.SetBuildEnvironment(false));
            Assert.Equal("RAZZLE", razzle.BuildEnvironmentType);
            Assert.Equal(publicRoot, razzle.PublicRoot);
            Assert.Equal(publicRoot + "\\ddk\\inc\\wdm", razzle.WdmPath);
            Assert.Equal(publicRoot + "\\ifskit\\inc", razzle.IfsPath);
            Assert.Equal(publicRoot + "\\ddk\\inc", razzle.NTDdkPath);
            Assert.Equal("fre", razzle.BuildType);
            Assert.Equal("amd64", razzle.BuildArch);
            Assert.Equal("SDV_RAZZLE.cmd pre", razzle.PreBuildCommandFile);
            Assert.Equal("build -j build -M 1 -c -z", razzle.BuildCommand);
            Assert.Equal("SDV_RAZZLE.cmd post", razzle.PostBuildCommandFile);
            Assert.Equal("build.log", razzle.BuildLog);
            Assert.Equal("Build.err", razzle.BuildError);
        }

        [Fact]
        public void RazzleFailsWithoutPublicRoot()
        {
            CompleteRazzle();
            Environment.SetEnvironmentVariable("PUBLIC_ROOT", null);

            Assert.False(new RazzleBuildEnvironmentClass().SetBuildEnvironment(false));
            // Message 5 is the expected error for the missing PUBLIC_ROOT.
            Assert.Contains(FileUtility.GetString(5), Log("error.log"));
        }

        [Fact]
        public void Wp8SetsACompleteEnvironment()
        {
            string sdxRoot = CompleteWp8();
            WP8BuildEnvironmentClass wp8 = new WP8BuildEnvironmentClass();

            Assert.True(wp8.SetBuildEnvironment(false));
            Assert.Equal("WP8", wp8.BuildEnvironmentType);
            // WdmPath uses the lower-case coresystem folder, and NTDdkPath the CoreSystem one with
            // a trailing backslash. The log names join _TGTOS wp, _TGTCPU arm and _BuildType chk
            // into build.wp.armchk.
            Assert.Equal(sdxRoot + @"\public\coresystem\ddk\inc\wdm", wp8.WdmPath);
            Assert.Equal(sdxRoot + @"\public\CoreSystem\ddk\inc\", wp8.NTDdkPath);
            Assert.Equal("chk", wp8.BuildType);
            Assert.Equal("arm", wp8.BuildArch);
            Assert.Equal("SDV_WP8.cmd pre", wp8.PreBuildCommandFile);
            Assert.Equal("build -c -z", wp8.BuildCommand);
            Assert.Equal("SDV_WP8.cmd post", wp8.PostBuildCommandFile);
            Assert.Equal("build.wp.armchk.log", wp8.BuildLog);
            Assert.Equal("build.wp.armchk.err", wp8.BuildError);
        }

        [Fact]
        public void Wp8LogsTheHeaderFoldersItChose()
        {
            CompleteWp8();
            WP8BuildEnvironmentClass wp8 = new WP8BuildEnvironmentClass();

            wp8.SetBuildEnvironment(false);
            // Each chosen folder is expected in information.log as messages 1020 and 1141 run
            // together, then the path and a newline.
            string header = FileUtility.GetString(1020) + FileUtility.GetString(1141);
            Assert.Contains(header + wp8.WdmPath + Environment.NewLine, Log("information.log"));
            Assert.Contains(header + wp8.NTDdkPath + Environment.NewLine, Log("information.log"));

            // Without the SDXROOT folder the DDK_INC_PATH folder is chosen and logged.
            Directory.Delete(Path.Combine(this.root, "sdx/public/CoreSystem/ddk/inc"));
            // Folder creates ddkinc, so this fallback folder exists when the same instance runs
            // again.
            Environment.SetEnvironmentVariable("DDK_INC_PATH", Folder("ddkinc"));
            wp8.SetBuildEnvironment(false);
            Assert.Contains(header + Folder("ddkinc") + Environment.NewLine, Log("information.log"));
        }

        [Fact]
        public void Wp8FailsOnAMissingSdvFolder()
        {
            CompleteWp8();
            // SDV names a folder that is never created; the expected message is 295, not the 294
            // that an unset SDV gives in the DDK test.
            Environment.SetEnvironmentVariable("SDV", Path.Combine(this.root, "nosdv"));

            Assert.False(new WP8BuildEnvironmentClass().SetBuildEnvironment(false));
            Assert.Contains(FileUtility.GetString(295), Log("error.log"));
        }

        [Fact]
        public void RazzleAndWp8StopAtOnceWithoutSdxRoot()
        {
            CompleteRazzle();
            // CompleteRazzle set everything else, so SDXROOT alone is missing. Both plug-ins are
            // expected to return false without filling BuildCommand and without writing
            // information.log or error.log.
            Environment.SetEnvironmentVariable("SDXROOT", null);
            RazzleBuildEnvironmentClass razzle = new RazzleBuildEnvironmentClass();
            WP8BuildEnvironmentClass wp8 = new WP8BuildEnvironmentClass();

            Assert.False(razzle.SetBuildEnvironment(false));
            Assert.False(wp8.SetBuildEnvironment(false));
            Assert.Null(razzle.BuildCommand);
            Assert.Null(wp8.BuildCommand);
            Assert.Equal(string.Empty, Log("information.log") + Log("error.log"));
        }

        [Fact]
        public void KmdfIncludePathFallsBackToWdfRoot()
        {
            CompleteDdk();
            CompleteRazzle();
            // WDF_ROOT holds a plain value, not a folder; it is expected back only once
            // KMDF_INC_PATH names a folder that does not exist.
            Environment.SetEnvironmentVariable("WDF_ROOT", "wdf");
            string kmdf = Folder("kmdf");
            Environment.SetEnvironmentVariable("KMDF_INC_PATH", kmdf);
            // Plugins gives fresh instances on each pass. The status is not asserted here, only
            // KmdfIncludePath.
            foreach (BuildEnvironmentPluginBaseClass.BuildEnvironment plugin in Plugins())
            {
                plugin.SetBuildEnvironment(false);
                Assert.Equal(kmdf, plugin.KmdfIncludePath);
            }

            Environment.SetEnvironmentVariable("KMDF_INC_PATH", Path.Combine(this.root, "nokmdf"));
            foreach (BuildEnvironmentPluginBaseClass.BuildEnvironment plugin in Plugins())
            {
                plugin.SetBuildEnvironment(false);
                Assert.Equal("wdf", plugin.KmdfIncludePath);
            }
        }

        [Fact]
        public void Wp8LogNamesKeepUnsetTargetVariables()
        {
            CompleteWp8();
            // With _TGTCPU unset, the expected log names keep the literal %_TGTCPU% text.
            Environment.SetEnvironmentVariable("_TGTCPU", null);
            WP8BuildEnvironmentClass wp8 = new WP8BuildEnvironmentClass();

            wp8.SetBuildEnvironment(false);
            Assert.Equal("build.wp.%_TGTCPU%chk.log", wp8.BuildLog);
            Assert.Equal("build.wp.%_TGTCPU%chk.err", wp8.BuildError);
        }

        private static BuildEnvironmentPluginBaseClass.BuildEnvironment[] Plugins()
        {
            return new BuildEnvironmentPluginBaseClass.BuildEnvironment[]
            {
                new DDKBuildEnvironmentClass(), new RazzleBuildEnvironmentClass(), new WP8BuildEnvironmentClass(),
            };
        }

        private void CompleteDdk()
        {
            // setenv.bat is written empty under BASEDIR\bin; Folder("ddk/bin") also creates the
            // ddk folder that BASEDIR names.
            File.WriteAllText(Path.Combine(Folder("ddk/bin"), "setenv.bat"), string.Empty);
            Environment.SetEnvironmentVariable("BASEDIR", Path.Combine(this.root, "ddk"));
            Environment.SetEnvironmentVariable("SDV", Folder("sdv"));
            Environment.SetEnvironmentVariable("DDKBUILDENV", "CHK");
            Environment.SetEnvironmentVariable("_BUILDARCH", "x86");
            Environment.SetEnvironmentVariable("WDM_INC_PATH", Folder("wdm"));
            Environment.SetEnvironmentVariable("IFSKIT_INC_PATH", Folder("ifs"));
            Environment.SetEnvironmentVariable("DDK_INC_PATH", Folder("ddkinc"));
        }

        /// <returns>PUBLIC_ROOT, which holds the header folders</returns>
        private string CompleteRazzle()
        {
            // razzle.cmd is written empty under SDXROOT\tools, which creates the sdx folder that
            // SDXROOT names.
            File.WriteAllText(Path.Combine(Folder("sdx/tools"), "razzle.cmd"), string.Empty);
            Environment.SetEnvironmentVariable("SDXROOT", Path.Combine(this.root, "sdx"));
            Environment.SetEnvironmentVariable("SDV", Folder("sdv"));
            Environment.SetEnvironmentVariable("build.type", "fre");
            Environment.SetEnvironmentVariable("build.arch", "amd64");
            Folder("pub/ddk/inc/wdm");
            Folder("pub/ifskit/inc");
            // Set only after both header folders under it exist.
            Environment.SetEnvironmentVariable("PUBLIC_ROOT", Folder("pub"));
            return Path.Combine(this.root, "pub");
        }

        /// <returns>SDXROOT, which holds the header folders</returns>
        private string CompleteWp8()
        {
            // Builds on the Razzle layout: SDXROOT, SDV and PUBLIC_ROOT come from CompleteRazzle,
            // then two header folders and five build variables are added. The coresystem and
            // CoreSystem folders are one folder on a case-insensitive file system.
            CompleteRazzle();
            Folder("sdx/public/coresystem/ddk/inc/wdm");
            Folder("sdx/public/CoreSystem/ddk/inc");
            Environment.SetEnvironmentVariable("_buildtype", "chk");
            Environment.SetEnvironmentVariable("_buildarch", "arm");
            Environment.SetEnvironmentVariable("_TGTOS", "wp");
            Environment.SetEnvironmentVariable("_TGTCPU", "arm");
            Environment.SetEnvironmentVariable("_BuildType", "chk");
            return Path.Combine(this.root, "sdx");
        }

        private string Folder(string relative)
        {
            // Creates the folder and any missing parents, and returns its full path with any
            // trailing '/' trimmed.
            return Directory.CreateDirectory(Path.Combine(this.root, relative)).FullName.TrimEnd('/');
        }

        private string Log(string name)
        {
            string path = Path.Combine(this.root, name);
            // A log the plug-in never wrote reads as empty text, which
            // RazzleAndWp8StopAtOnceWithoutSdxRoot relies on.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }
}
