namespace GUIFramework { internal static class Placeholder { } }
