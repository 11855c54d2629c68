// Stand-in for the host program's XComSystemManaged library: the folders of the GP data (under a
// root the host sets in GpDataRoot) and of the running program.
using System;
using System.IO;
using XComSystemManaged.DirManagerHelpers;

namespace XComSystemManaged.DirManagerHelpers
{
    public class DirectoryEx
    {
        public DirectoryEx(string absPath)
        {
            AbsPath = absPath;
        }

        public string AbsPath { get; }

        public override string ToString()
        {
            return AbsPath;
        }
    }
}

namespace XComSystemManaged
{
    public class DirManager
    {
        public static DirManager Instance { get; } = new DirManager();

        /// <summary>
        ///     Root of the GP data; the host sets it.
        /// </summary>
        public string GpDataRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "GpData");

        public GpDataDirectory GpData => new GpDataDirectory(Path.GetFullPath(GpDataRoot));

        public GpProgramsDirectory GpPrograms => new GpProgramsDirectory(AppContext.BaseDirectory);
    }

    public class GpDataDirectory : DirectoryEx
    {
        public GpDataDirectory(string absPath) : base(absPath)
        {
        }

        public ConfigDirectory Config => new ConfigDirectory(Path.Combine(AbsPath, "Config"));
    }

    public class ConfigDirectory : DirectoryEx
    {
        public ConfigDirectory(string absPath) : base(absPath)
        {
        }

        public InspectionProgramDirectory InspectionProgram => new InspectionProgramDirectory(Path.Combine(AbsPath, "InspectionProgram"));
    }

    public class InspectionProgramDirectory : DirectoryEx
    {
        public InspectionProgramDirectory(string absPath) : base(absPath)
        {
        }

        public DirectoryEx Report => new DirectoryEx(Path.Combine(AbsPath, "Report"));
    }

    public class GpProgramsDirectory : DirectoryEx
    {
        public GpProgramsDirectory(string absPath) : base(absPath)
        {
        }

        /// <summary>
        ///     Folder of the running program.
        /// </summary>
        public DirectoryEx GpSuite => new DirectoryEx(AbsPath);
    }
}
