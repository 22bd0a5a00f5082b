using System.Security.Cryptography;



namespace Elrivia.Update;



public sealed class PublishOptions

{

    public string BuildFolder = null!;

    public string StoreFolder = null!;

    public string Platform = null!;

    /// <summary>Which product this release is.</summary>

    public string Product = "game";

    public string Channel = "alpha";

    public string? Version;

    public long Build;

    public string Executable = null!;

    public string Notes = "";



    /// <summary>Relative paths never shipped (debug information, backups, launcher metadata).</summary>

    public List<string> Exclude = ["ElriviaOnline_BurstDebugInformation_DoNotShip",

                                   "ElriviaOnline_BackUpThisFolder_ButDontShipItWithYourGame",

                                   // The pre-rebrand names, so publishing a build out of an old one can

                                   // never ship either of them.

                                   "KeystoneKingdoms_BurstDebugInformation_DoNotShip",

                                   "KeystoneKingdoms_BackUpThisFolder_ButDontShipItWithYourGame",

                                   // Launcher metadata belongs to the installer, not to a build folder.

                                   ".elrivia", ".keystone"];



    /// <summary>The manifest-signing key, as PEM.</summary>

    public string? PrivateKeyPem;



    /// <summary>
    /// Leaves two cores free while never going below 1, so a machine with two or fewer cores runs
    /// on one thread.
    /// </summary>
    public int Parallelism = Math.Max(1, Environment.ProcessorCount - 2);

    public Action<string> Log = Console.WriteLine;

}



public sealed class PublishResult

{

    public Manifest Manifest = null!;

    public int ChunksTotal, ChunksNew;

    public long BytesNewCompressed;

}
