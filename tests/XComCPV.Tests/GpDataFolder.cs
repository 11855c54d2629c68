using System;
using System.IO;
using System.Linq;
using XComSystemManaged;

namespace XComCPV.Tests
{
    /// <summary>
    ///     A GP data root of its own with the given Config files; a null text leaves the file out.
    /// </summary>
    public sealed class GpDataFolder : IDisposable
    {
        public GpDataFolder(string visionComponent = null, string communicationInterface = null, string machineInfo = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "GpData-" + Guid.NewGuid());
            Write(Path.Combine("Config", "VisionComponent.xml"), visionComponent);
            Write(Path.Combine("Config", "CommunicationInterface.xml"), communicationInterface);
            Write(Path.Combine("Config", "InspectionProgram", "Report", "machine_info.xml"), machineInfo);
            DirManager.Instance.GpDataRoot = Root;
        }

        public string Root { get; }

        /// <summary>
        ///     An XML document: the root element around the children.
        /// </summary>
        public static string Xml(string root, params string[] children)
        {
            return $"<?xml version=\"1.0\"?><{root}>{string.Concat(children)}</{root}>";
        }

        /// <summary>
        ///     An element with one child per name/value pair, e.g. ("Name", "Camera A").
        /// </summary>
        public static string Element(string name, params string[] childNamesAndValues)
        {
            return $"<{name}>" + string.Concat(childNamesAndValues.Chunk(2).Select(c => $"<{c[0]}>{c[1]}</{c[0]}>")) + $"</{name}>";
        }

        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (text != null)
            {
                File.WriteAllText(path, text);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
