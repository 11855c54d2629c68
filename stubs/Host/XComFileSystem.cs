// Stand-in for the host program's XComFileSystem library: its general configuration and the
// loaded recipe, as plain settable data that the host (the example, a test) fills in.
using System;

namespace XComFileSystem.GeneralConfig
{
    public class GeneralData
    {
        public static GeneralData Instance { get; } = new GeneralData();

        /// <summary>
        ///     Where the machine stands, as configured by the host.
        /// </summary>
        public string MachineLocation { get; set; } = string.Empty;
    }
}

namespace XComFileSystem.RecipeConfig
{
    public class Recipe
    {
        public Guid CrtContainerGuid { get; set; }
        public Guid CrtVersionGuid { get; set; }
        public object Tag { get; set; }
    }
}
