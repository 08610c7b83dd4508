/*
 * Holds version and identifier constants and the roles a chest can take.
 */
namespace StorageNetwork
{
    internal static class BuildInfo
    {
        public const string Version = "1.0.0";
        public const string Guid = "SOLDERA.StorageNetwork";
    }

	internal enum ChestRole
	{
		/// <summary>
		/// Zero, so a default-initialized role reads as None.
		/// </summary>
		None = 0,
		Input = 1,
		Storage = 2,
	}
}
