namespace Elrivia.Update;



/// <summary>

/// The manifest-signing public keys this launcher accepts, compiled into every copy of it, so that an

/// update source can never name the key its own manifests are checked against.

/// </summary>

public static class TrustedKeys

{

    /// <summary>
    /// The keys are base64 DER SubjectPublicKeyInfo, the form ManifestSigner.Verify reads.
    /// </summary>
    public static readonly string[] All =

    [

        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQ6pdyNIf2KrTHrbem74VSzScypcagepURj8xHywHwidRSX7x+8VB16+M8RfywL3+r1Q0vGRFhX2o3mBfKow7xg==",
#if DEBUG
        // The development key, trusted by Debug builds only, so the stand-in store and the tests can sign
        // without the production key; its private half is stubs/dev-signing-key.pem.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEioVb/b0UYtzFPHoJKW7ivh3DadAINBe+74ZJkVf6n/DRmhTdFLy6hmzeotdnm65TXZE8VJxST3VyI58RbhF4kg==",
#endif
    ];

}
