// Stand-in for the game's GUIFramework namespace (not the real assembly): the plug-in only imports
// the namespace, so one declaration is all it needs.
namespace GUIFramework { public static class GUIFrameworkStandIn { } }
