/*
 * Checks the manifest reader and its helpers. A fresh Ed25519 key pair is made once. Signed
 * canonicalises a JSON manifest without its top-level "signature" key and signs those bytes, and
 * each test feeds ManifestReader.Read either that text or an altered copy. Manifest builds one
 * full template with a linux-x64 build, a per-RID launcher bundle and a "next" release, which
 * tests edit before signing so that each edit triggers one refusal. The remaining tests pin the
 * canonical JSON form, version ordering and the launcher update decision.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObdeRa.Launcher.Core;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ObdeRa.Launcher.Tests;

/// <summary>The signed manifest, its canonical form, versions and what the manifest lets the launcher do.</summary>
public class CoreManifestTests
{
    /// <summary>
    /// Generated per test run in the static constructor, so only manifests signed by Signed verify
    /// against PublicKey.
    /// </summary>
    private static readonly Ed25519PrivateKeyParameters Key;
    private static readonly byte[] PublicKey;
    private static readonly string A = new('a', 64), B = new('b', 64), C = new('c', 64);

    static CoreManifestTests()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        Key = (Ed25519PrivateKeyParameters)pair.Private;
        PublicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    private static string Signed(JsonObject m)
    {
        // The old signature is removed first so it never reaches the signed bytes, even though
        // CanonicalJson also skips that key.
        m.Remove("signature");
        using var doc = JsonDocument.Parse(m.ToJsonString());
        byte[] payload = CanonicalJson.Bytes(doc.RootElement, "signature");
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        signer.BlockUpdate(payload, 0, payload.Length);
        m["signature"] = Convert.ToBase64String(signer.GenerateSignature());
        return m.ToJsonString();
    }

    /// <summary>
    /// The $$$ raw string lets {{{A}}} and {{{files}}} interpolate while single and double braces
    /// stay literal JSON.
    /// </summary>
    private static JsonObject Platform(string files) => JsonNode.Parse($$$"""
        {"url":"/c/game.zip","size":10,"sha256":"{{{A}}}","base_url":"/content","files":{{{files}}},
         "launch":{"exe":"game.x86_64","args":["-x"]}}
        """)!.AsObject();

    private static JsonObject Manifest(JsonObject? platform = null)
    {
        var m = JsonNode.Parse($$$"""
            {"game":"obdera","channel":"live","version":"1.4.0","min_launcher":"1.0.0","published":"2030-01-01T00:00:00Z",
             "notes_url":"https://example.test/notes",
             "platforms":{},
             "launcher":{"version":"1.1.0","url":"/l/win.zip","size":5,"sha256":"{{{A}}}"},
             "launchers":{"linux-x64":{"version":"1.1.0","url":"/l/lin.zip","size":5,"sha256":"{{{A}}}","base_url":"/lc",
                "files":[{"path":"bin/app","size":1,"sha256":"{{{B}}}","mode":493}],
                "links":[{"path":"lib/cur","target":"../bin"}]}},
             "next":{"version":"1.5.0","live_at":"2030-02-01T02:00:00+02:00","platforms":{} } }
            """)!.AsObject();
        m["platforms"]!["linux-x64"] = platform ?? Platform(
            $$"""[{"path":"Data\\a.pak","size":3,"sha256":"{{B}}"},{"path":"game.x86_64","size":4,"sha256":"{{C}}"}]""");
        m["next"]!["platforms"]!["linux-x64"] = Platform("[]");
        return m;
    }

    [Fact]
    public void ASignedLiveManifestIsReadWholeAndAnyChangedByteBreaksIt()
    {
        string text = Signed(Manifest());
        var result = ManifestReader.Read(text, PublicKey);

        Assert.Equal(ManifestKind.Live, result.Kind);
        var m = result.Manifest!;
        var build = m.Platforms["linux-x64"];
        Assert.Equal(["Data/a.pak", "game.x86_64"], build.Files!.Select(f => f.Path));
        Assert.Equal("game.x86_64", build.Launch.Exe);
        Assert.Equal(["-x"], build.Launch.Args);
        var lin = m.LauncherFor("linux-x64")!;
        Assert.Equal(493, lin.Files[0].Mode);
        Assert.Equal(new BundleLink("lib/cur", "../bin"), Assert.Single(lin.Links));
        Assert.Equal("1.5.0", m.Next!.Version);
        // The +02:00 offset is converted to UTC, so 02:00 local becomes 00:00 with a zero offset.
        Assert.Equal(new DateTimeOffset(2030, 2, 1, 0, 0, 0, TimeSpan.Zero), m.Next.LiveAt);
        Assert.Equal(TimeSpan.Zero, m.Next.LiveAt.Offset);

        // Changing one value after signing changes the canonical bytes, so verification fails and
        // Kind is Invalid.
        var tampered = ManifestReader.Read(text.Replace("\"1.4.0\"", "\"1.4.1\""), PublicKey);
        Assert.Equal(ManifestKind.Invalid, tampered.Kind);
        Assert.Contains("signature", tampered.Problem);
    }

    [Fact]
    public void ComingSoonAnotherGameAndUnsignedFieldsAreToldApart()
    {
        Assert.Equal(ManifestKind.ComingSoon, ManifestReader.Read("""{"game":"obdera","status":"coming_soon"}""", PublicKey).Kind);
        // With a version, "coming_soon" is no way around the signature.
        var unsigned = ManifestReader.Read("""{"game":"obdera","status":"coming_soon","version":"1.0"}""", PublicKey);
        Assert.Equal(ManifestKind.Invalid, unsigned.Kind);
        var other = Manifest();
        other["game"] = "another";
        Assert.Contains("another game", ManifestReader.Read(Signed(other), PublicKey).Problem);
    }

    [Fact]
    public void SignedButUnsafeOrMalformedBuildsAreRefusedAndABadNextIsOnlyDropped()
    {
        string Problem(JsonObject m) => ManifestReader.Read(Signed(m), PublicKey) is { Kind: ManifestKind.Invalid } r
            ? r.Problem! : "accepted";

        Assert.Contains("unsafe path", Problem(Manifest(Platform($$"""[{"path":"../evil","size":1,"sha256":"{{B}}"}]"""))));
        // The two paths differ only in case and separator, yet they are treated as one path listed
        // twice.
        Assert.Contains("listed twice", Problem(Manifest(Platform(
            $$"""[{"path":"data/a.pak","size":1,"sha256":"{{B}}"},{"path":"Data\\A.pak","size":1,"sha256":"{{C}}"}]"""))));
        Assert.Contains("sha256", Problem(Manifest(Platform($$"""[{"path":"a","size":1,"sha256":"{{B.ToUpperInvariant()}}"}]"""))));
        var noBase = Platform($$"""[{"path":"a","size":1,"sha256":"{{B}}"}]""");
        noBase.Remove("base_url");
        Assert.Contains("base_url", Problem(Manifest(noBase)));
        var underLink = Manifest();
        // lib/cur is declared as a link, so a file placed beneath it is refused.
        underLink["launchers"]!["linux-x64"]!["files"]!.AsArray().Add(JsonNode.Parse($$"""{"path":"lib/cur/x.so","size":1,"sha256":"{{C}}"}"""));
        Assert.Contains("under a link", Problem(underLink));
        // "lib/up" leads back to "lib", so three steps through it and three up leave the app on disk.
        var chained = Manifest();
        // Read as plain text, the three ".." cancel the three "up" steps and leave "lib". But each
        // "up" resolves to "lib", so from lib the three ".." go to the root and then two levels
        // above it.
        chained["launchers"]!["linux-x64"]!["links"] = JsonNode.Parse("""[{"path":"lib/up","target":"."},{"path":"out","target":"lib/up/up/up/../../.."}]""");
        Assert.Contains("points outside", Problem(chained));

        var badNext = Manifest();
        // Only the "next" block is malformed, so the live manifest is kept and Next is null.
        badNext["next"]!["live_at"] = "soon";
        var result = ManifestReader.Read(Signed(badNext), PublicKey);
        Assert.Equal(ManifestKind.Live, result.Kind);
        Assert.Null(result.Manifest!.Next);
    }

    [Fact]
    public void PathsMustStayInsideTheGameAndLinksInsideTheApp()
    {
        Assert.True(ManifestReader.SafeRelative("data/a.pak"));
        Assert.True(ManifestReader.SafeRelative("data\\a.pak"));
        // Refused in turn for being empty, rooted, containing a ".." step, having a drive prefix,
        // an empty segment, a "." segment and a NUL character.
        foreach (var bad in new[] { "", "/etc/passwd", "a/../b", "C:x", "a//b", "./a", "a\0b" })
            Assert.False(ManifestReader.SafeRelative(bad), bad);

        // The target resolves from the link's own folder, so from a/b, "../d" gives a/d.
        Assert.True(ManifestReader.LinkStaysInside("a/b/c", "../d"));
        // Targets tolerate "." and empty segments, which SafeRelative refuses in paths; from a,
        // this resolves to a/x/y.
        Assert.True(ManifestReader.LinkStaysInside("a/l", "./x//y"));
        Assert.False(ManifestReader.LinkStaysInside("a/l", ".."));          // the root itself
        Assert.False(ManifestReader.LinkStaysInside("l", "../l/x"));        // above the root, even if it comes back
        Assert.False(ManifestReader.LinkStaysInside("a/l", "/etc"));
        // A backslash is refused in link targets, although file paths accept it.
        Assert.False(ManifestReader.LinkStaysInside("a/l", "x\\y"));
    }

    private static string Canonical(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return Encoding.UTF8.GetString(CanonicalJson.Bytes(doc.RootElement, "signature"));
    }

    [Fact]
    public void CanonicalJsonSortsByCodePointEscapesLikePythonAndSkipsOnlyTheTopLevelKey()
    {
        // The raw strings keep the escapes as JSON text. The top-level signature is dropped while
        // the nested one stays.
        string input = """{"signature":"s","b":1,"a":{"signature":"keep"},"\uE000":2,"\uD83D\uDE00":3,"s":"\"\\\n\r\t\b\f\u0001\u00e9\u007f/"}""";
        string expected = """{"a":{"signature":"keep"},"b":1,"s":"\"\\\n\r\t\b\f\u0001\u00e9\u007f/","\ue000":2,"\ud83d\ude00":3}""";
        Assert.Equal(expected, Canonical(input));
        Assert.Equal("""{"a":[]}""", Canonical("""{ "a" : [ ] }"""));
    }

    [Fact]
    public void CanonicalJsonSpellsNumbersThePythonWay()
    {
        // 1E2 stays a float as 100.0. 1e15 is written in full, while 1e16 switches to exponent
        // form. 0.00001 becomes 1e-05 while 0.0001 stays as it is. Large integers keep every
        // digit, and integer -0 becomes 0 while float -0.0 keeps its sign.
        Assert.Equal("[1e+16,1e-05,100.0,-0.0,0.0001,1.5,1000000000000000.0,123456789012345678901234567890,0]",
            Canonical("[1e16,0.00001,1E2,-0.0,0.0001,1.5,1e15,123456789012345678901234567890,-0]"));
    }

    [Fact]
    public void CanonicalJsonRefusesARepeatedKeyEvenTheSkippedOne()
    {
        Assert.Throws<FormatException>(() => Canonical("""{"a":{"x":1,"x":2}}"""));
        // A repeated "signature" is refused, even though that key is left out of the output.
        Assert.Throws<FormatException>(() => Canonical("""{"signature":"a","signature":"b"}"""));
    }

    [Fact]
    public void VersionsCompareByNumbersThenSuffix()
    {
        Assert.Equal(0, Versions.Compare("1.2", "1.2.0"));
        Assert.True(Versions.Compare("1.10", "1.9") > 0);
        Assert.True(Versions.Compare("2.0", "2.0-beta") > 0);
        Assert.True(Versions.Compare("2.0-beta", "2.0") < 0);
        // Suffixes compare as text, so "10" sorts before "2".
        Assert.True(Versions.Compare("1.0-beta.10", "1.0-beta.2") < 0);
        // A leading "v" is ignored, and a part that is not a number counts as zero.
        Assert.Equal(0, Versions.Compare("v1.3", "1.3"));
        Assert.Equal(0, Versions.Compare("1.x", "1.0"));
    }

    private static GameManifest Game(string minLauncher, bool withPlatform = true, bool anyPlatform = true)
    {
        var platforms = new Dictionary<string, PlatformBuild>();
        // anyPlatform false leaves the build list empty. withPlatform false lists only
        // macos-arm64, so linux-x64 is missing.
        if (anyPlatform)
            platforms[withPlatform ? "linux-x64" : "macos-arm64"] = new PlatformBuild("/g.zip", 1, A, null, null, new LaunchSpec("g", []));
        return new GameManifest("obdera", "live", "1.0", minLauncher, "", null, platforms,
            new LauncherRelease("9.0.0", "/win.zip", 1, A), "sig")
        {
            Launchers = new Dictionary<string, LauncherRelease> { ["linux-x64"] = new("1.5.0", "/lin.zip", 1, B) },
        };
    }

    [Fact]
    public void TheManifestDecidesWhetherTheLauncherMustOrMayUpdate()
    {
        var m = Game("1.2.0");
        Assert.Equal("1.5.0", m.LauncherFor("linux-x64")!.Version);     // per-RID wins
        Assert.Equal("9.0.0", m.LauncherFor("windows-x64")!.Version);   // only windows falls back
        // macos-arm64 has no entry of its own and gets no windows fallback.
        Assert.Null(m.LauncherFor("macos-arm64"));

        // 1.1.0 is below the minimum of 1.2.0, so the update is required and 1.5.0 is staged.
        var required = LauncherDecision.For(m, "1.1.0", "linux-x64", canSelfUpdate: true);
        Assert.Equal((LauncherOutcome.LauncherRequired, "1.5.0", true), (required.Outcome, required.Stage?.Version, required.StageRequired));
        Assert.Null(LauncherDecision.For(m, "1.1.0", "linux-x64", canSelfUpdate: false).Stage);
        // A launcher below the minimum is reported ahead of NoBuilds, even when there are no
        // builds at all.
        Assert.Equal(LauncherOutcome.LauncherRequired, LauncherDecision.For(Game("1.2.0", anyPlatform: false), "1.1.0", "linux-x64", true).Outcome);

        // At the minimum the launcher is Ready, and 1.5.0 is offered without being required.
        var optional = LauncherDecision.For(m, "1.2.0", "linux-x64", canSelfUpdate: true);
        Assert.Equal((LauncherOutcome.Ready, "1.5.0", false), (optional.Outcome, optional.Stage?.Version, optional.StageRequired));
        Assert.Null(LauncherDecision.For(m, "1.2.0", "linux-x64", canSelfUpdate: false).Stage);
        Assert.Null(LauncherDecision.For(m, "1.5.0", "linux-x64", canSelfUpdate: true).Stage);

        Assert.Equal(LauncherOutcome.NoBuilds, LauncherDecision.For(Game("1.0", anyPlatform: false), "1.2.0", "linux-x64", true).Outcome);
        Assert.Equal(LauncherOutcome.PlatformMissing, LauncherDecision.For(Game("1.0", withPlatform: false), "1.2.0", "linux-x64", true).Outcome);
    }
}
