using Elrivia.Update;

// The studio's side of Elrivia.Update: each command is a few lines over Publisher and ManifestSigner.
try
{
    var options = Options(args.Skip(1).ToArray());
    string Need(string name) => options.TryGetValue(name, out var v) ? v : throw new UpdateException($"--{name} is required");
    string Or(string name, string fallback) => options.GetValueOrDefault(name, fallback);

    switch (args.FirstOrDefault())
    {
        case "keygen":
        {
            var (privatePem, publicKey) = ManifestSigner.CreateKey();
            var path = Need("out");
            // The private key is readable by its owner alone where the platform has modes.
            File.WriteAllText(path, privatePem);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Console.WriteLine(publicKey);
            return 0;
        }
        case "publish":
        {
            var result = Publisher.Publish(new PublishOptions
            {
                BuildFolder = Need("from"), StoreFolder = Need("store"), Platform = Or("platform", ""),
                PrivateKeyPem = File.ReadAllText(Need("key")),
                Product = Or("product", "game"), Channel = Or("channel", "alpha"), Version = options.GetValueOrDefault("version"),
                Build = long.Parse(Or("build", "0")), Executable = Or("exe", ""), Notes = Or("notes", ""),
            });
            var m = result.Manifest;
            Console.WriteLine($"published {m.Product} {m.Version} (build {m.Build}) for {m.Platform} on {m.Channel}: {m.Files.Count} files, "
                              + $"{result.ChunksNew} of {result.ChunksTotal} chunks new ({result.BytesNewCompressed} bytes compressed)");
            return 0;
        }
        case "rollback":
        {
            var m = Publisher.Rollback(Need("store"), Need("channel"), Need("product"), Need("platform"), long.Parse(Need("build")));
            Console.WriteLine($"{m.Channel}/{m.Product}/{m.Platform} now points at {m.Version} (build {m.Build})");
            return 0;
        }
        case "prune":
            Publisher.Prune(Need("store"), int.Parse(Or("keep", "5")), options.ContainsKey("dry-run"), Console.WriteLine);
            return 0;
        default:
            Console.Error.WriteLine("usage: elrivia-publish keygen --out KEY.pem\n"
                + "       elrivia-publish publish --from DIR --store DIR --platform P --key KEY.pem [--product game] [--channel alpha] [--version V] [--build N] [--exe PATH] [--notes TEXT]\n"
                + "       elrivia-publish rollback --store DIR --channel C --product P --platform P --build N\n"
                + "       elrivia-publish prune --store DIR [--keep N] [--dry-run]");
            return 1;
    }
}
catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException or FormatException or ArgumentException or System.Security.Cryptography.CryptographicException)
{
    Console.Error.WriteLine("error: " + ex.Message);
    return 1;
}

// "--name value" pairs; a flag followed by another flag, or by nothing, is a switch.
static Dictionary<string, string> Options(string[] args)
{
    var options = new Dictionary<string, string>();
    for (var i = 0; i < args.Length; i++)
    {
        if (!args[i].StartsWith("--")) throw new UpdateException("unexpected " + args[i]);
        var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
        options[args[i][2..]] = hasValue ? args[++i] : "";
    }
    return options;
}
