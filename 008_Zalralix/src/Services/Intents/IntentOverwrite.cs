namespace Zalralix.Services.Intents
{
    // Whether the file an external intent carries over is going to be replaced: only a file the
    // importer declared through IOverwritingIntent, given as a fully qualified path, and only when
    // it exists.
    public static class IntentOverwrite
    {
        /// <summary>
        /// Locally started intents never count as replacing, and a relative or missing target is
        /// not replaced.
        /// </summary>
        public static bool Replaces(IIntent intent, IntentStart start) =>
            start.Origin == IntentOrigin.External &&
            intent is IOverwritingIntent { OverwriteTarget: { } target } &&
            Path.IsPathFullyQualified(target) &&
            File.Exists(target);
    }
}
