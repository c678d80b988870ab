namespace Microsoft.StaticDriverVerifier.StaticDV.ObjectModel
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Resources;
    using BuildEnvironmentPluginBaseClass;

    /// <summary>
    /// Message table and log files shared by the build-environment plug-ins.
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// The numbered messages, from FileUtility.resx.
        /// </summary>
        private static readonly ResourceManager Messages = new ResourceManager("BuildEnvironmentPluginBaseClass.FileUtility", typeof(FileUtility).Assembly);

        /// <summary>
        /// Gets the text of a numbered message.
        /// </summary>
        /// <param name="id">message number</param>
        /// <returns>the message text</returns>
        public static string GetString(int id)
        {
            return Messages.GetString(id.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static void AppendToInformationLog(string message)
        {
            File.AppendAllText("information.log", message + Environment.NewLine);
        }

        public static void AppendToWarningLog(string message)
        {
            File.AppendAllText("warning.log", message + Environment.NewLine);
        }

        public static void AppendToErrorLog(string message)
        {
            AppendToErrorLog(Environment.CurrentDirectory, message);
        }

        /// <summary>
        /// Appends the message to error.log in the given folder.
        /// </summary>
        public static void AppendToErrorLog(string directory, string message)
        {
            File.AppendAllText(Path.Combine(directory, "error.log"), message + Environment.NewLine);
        }

        public static string EnvironmentRead(string name)
        {
            return BuildEnvironment.ReadEnvironmentVriables(name);
        }
    }
}
