/*
 * Holds a recipe together with its version-control container and item, plus the flags
 * IsAccessable, IsCheckOutByThisHost and IsLatest, which start false until set.
 */
namespace XComCPV
{
    public class UpdateRecipeInformation
    {
        public XComFileSystem.RecipeConfig.Recipe Recipe { get; set; }
        public Obletra.CPV.Service.VersionControl.Interf.VersionContainer VersionContainer { get; set; }
        public Obletra.CPV.Service.VersionControl.Interf.VersionItem VersionItem { get; set; }
        public bool IsAccessable { get; set; } = false;
        public bool IsCheckOutByThisHost { get; set; } = false;
        public bool IsLatest { get; set; } = false;

    }
}
