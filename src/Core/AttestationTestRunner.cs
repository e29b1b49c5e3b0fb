/*
 * Runs six attestation checks in a fixed order inside a throwaway temp directory and reports the
 * result as an exit code: 0 when every check passes, 1 on the first failed assertion or exception.
 * All checks share the service's static state. That state is test mode, the overridden package
 * path, and the hash cache with its ComputeCount and CacheHitCount counters. So later checks
 * depend on the file the first one writes and on where each one resets the cache. The token checks
 * decode the dot-separated token themselves and re-sign payloads with the service's own key
 * derivation to probe each rejection path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelbeTix.Core;

namespace WelbeTix.Core;

/// <summary>
/// Comprehensive Attestation Test Runner
/// ----------------------------------------------------------------
/// Verifies:
/// 1. Canonical ASAR SHA-256 hashing & metadata-aware in-memory cache (<1ms on cache hit).
/// 2. Attestation token signing & verification.
/// 3. Anti-spoofing: parent-process and host-invocation checks against direct/spoofed CLI execution.
/// 4. ASAR Tamper Detection: modified file content/metadata changes the cached hash.
/// </summary>
public static class AttestationTestRunner
{
    /// <summary>
    /// Each test throws on failure, so the first failing test skips the rest and ends in the catch
    /// block with exit code 1.
    /// </summary>
    public static int Run()
    {
        Console.WriteLine("=================================================================");
        Console.WriteLine("  VALLELIN IT BROWSER - ASAR ATTESTATION TEST SUITE");
        Console.WriteLine("=================================================================");

        // A new GUID per run keeps separate or leftover runs from sharing the same package file.
        string testDir = Path.Combine(Path.GetTempPath(), "vallelin_attest_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(testDir);
        // Test mode is on before any test runs, which the env-gate assertion at the end of test 6
        // relies on; the finally block switches it back off.
        AsarAttestationService.SetTestMode(true);

        try
        {
            // Order matters: test 1 creates app.asar and points the service at it, and every later
            // test reuses that path and whatever cache state the previous test left.
            Test1_NormalAsarHashingAndVerification(testDir);
            Test2_TamperDetectionOnContentChange(testDir);
            Test3_MetadataCacheEfficiency(testDir);
            Test4_AttestationTokenValidityAndSignatureVerification(testDir);
            Test5_TokenTamperingRejection(testDir);
            Test6_FreshNonceSubMillisecondDeviceIdAndIpc(testDir);

            Console.WriteLine("\n[ATTESTATION TEST RESULT] ALL 6 ASAR ATTESTATION VERIFICATION CHECKS PASSED (100%)!");
            Console.WriteLine("=================================================================");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"\n[ATTESTATION TEST FAILED] {ex.Message}\n{ex.StackTrace}");
            return 1;
        }
        finally
        {
            // Cleanup runs on success and failure alike, and its own errors are swallowed so they
            // cannot replace the exit code already returned. Clearing the override, test mode and
            // cache keeps later code in the same process from inheriting test state.
            try
            {
                AsarAttestationService.SetTestMode(false);
                AsarAttestationService.SetAsarPathForTesting(null);
                AsarAttestationService.ResetCache();
                if (Directory.Exists(testDir))
                {
                    Directory.Delete(testDir, true);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Writes a known file of 34 prefix bytes plus 65,536 'A' bytes (65,570 bytes, all one-byte
    /// UTF-8 characters). It then checks the service's hash against a digest computed independently
    /// here, and checks that the path override is what the service resolves.
    /// </summary>
    private static void Test1_NormalAsarHashingAndVerification(string testDir)
    {
        Console.Write("[Test 1/6] Normal asar file hashing & independent verification... ");

        string asarPath = Path.Combine(testDir, "app.asar");
        byte[] originalContent = Encoding.UTF8.GetBytes("VALLELIN_ASAR_PACKAGE_V220_HEADER_" + new string('A', 65536));
        File.WriteAllBytes(asarPath, originalContent);

        // Convert.ToHexString returns upper-case hex, so it is lowered to the form the service is
        // expected to return; a 32-byte digest gives 64 characters.
        string expectedHash = Convert.ToHexString(SHA256.HashData(originalContent)).ToLowerInvariant();

        // Resetting before setting the override makes ComputeCount start from zero, so the call
        // below must be the one and only cold read.
        AsarAttestationService.ResetCache();
        AsarAttestationService.SetAsarPathForTesting(asarPath);

        string actualHash = AsarAttestationService.ComputeAsarSha256();
        Assert(actualHash == expectedHash, $"Hash mismatch! Expected {expectedHash}, got {actualHash}");
        
        // Verify path resolution
        string resolvedPath = AsarAttestationService.ResolveAsarPath();
        // Path resolution must return the override exactly; otherwise every later test could be
        // hashing a different file.
        Assert(resolvedPath == asarPath, $"Resolved asar path must match testing override");

        // Cache metric check
        Assert(AsarAttestationService.ComputeCount == 1, "ComputeCount should be 1 on first calculation");
        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Overwrites the file test 1 left behind without resetting the cache, so the first call below
    /// is served from test 1's cached hash. The call after the rewrite must notice the change and
    /// read the file again.
    /// </summary>
    private static void Test2_TamperDetectionOnContentChange(string testDir)
    {
        Console.Write("[Test 2/6] Tamper detection (modified file content changes hash immediately)... ");

        string asarPath = Path.Combine(testDir, "app.asar");

        string originalHash = AsarAttestationService.ComputeAsarSha256();

        // TAMPER: Modify content (lets say injected code/VM bypass payload)
        byte[] tamperedContent = Encoding.UTF8.GetBytes("TAMPERED_INJECTED_CODE_DISABLE_KIOSK_" + new string('B', 65536));
        File.WriteAllBytes(asarPath, tamperedContent);

        // Simulate real-world tampering by forcing a NEW modified timestamp
        File.SetLastWriteTimeUtc(asarPath, DateTime.UtcNow.AddSeconds(5));

        // The expected digest comes from the bytes just written, independent of the service, so a
        // stale cached value cannot satisfy it.
        string expectedTamperedHash = Convert.ToHexString(SHA256.HashData(tamperedContent)).ToLowerInvariant();

        string actualTamperedHash = AsarAttestationService.ComputeAsarSha256();

        // Both checks are needed: inequality alone would also pass for any wrong value, while the
        // equality check pins the exact new digest.
        Assert(actualTamperedHash != originalHash, "Tampered file MUST NOT produce the same hash as original");
        Assert(actualTamperedHash == expectedTamperedHash, $"New hash must match tampered content hash! Expected {expectedTamperedHash}, got {actualTamperedHash}");

        // Verify compute count incremented because LastWriteTimeUtc changed, triggering cold-read!
        Assert(AsarAttestationService.ComputeCount >= 2, "ComputeCount must increment when tampered file is re-read");
        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Starts from an empty cache, takes one cold hash, then calls 100 more times on the untouched
    /// file. After the loop the counters must read ComputeCount 1 and CacheHitCount 100.
    /// </summary>
    private static void Test3_MetadataCacheEfficiency(string testDir)
    {
        Console.Write("[Test 3/6] Metadata cache efficiency (unmodified file skips re-read)... ");

        string asarPath = Path.Combine(testDir, "app.asar");

        // Start fresh and hash one time
        AsarAttestationService.ResetCache();
        AsarAttestationService.SetAsarPathForTesting(asarPath);

        // This is the cold read; the two counters captured next are the baseline for the loop.
        string hash1 = AsarAttestationService.ComputeAsarSha256();
        int initialCompute = AsarAttestationService.ComputeCount;
        int initialHits = AsarAttestationService.CacheHitCount;

        Assert(initialCompute == 1, "Cold compute count must be exactly 1");
        Assert(initialHits == 0, "Initial cache hits must be 0");

        // Now call multiple times - MUST hit cache!
        for (int i = 0; i < 100; i++)
        {
            // The file's content and metadata are unchanged since the cold read, so each of these
            // calls must be answered from the cache.
            string hash = AsarAttestationService.ComputeAsarSha256();
            Assert(hash == hash1, "Cached hash must strictly equal first computed hash");
        }

        // Exact equality rather than a bound, so a single extra disk read or a single missed hit
        // fails the test.
        Assert(AsarAttestationService.ComputeCount == 1, $"ComputeCount must remain 1 (zero disk re-reads), got {AsarAttestationService.ComputeCount}");
        Assert(AsarAttestationService.CacheHitCount == 100, $"CacheHitCount must be {100}, got {AsarAttestationService.CacheHitCount}");
        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Creates an attestation from a given nonce and device id and checks that every field echoes
    /// the inputs and the current process. It then decodes the token payload by hand to compare the
    /// signed claims, and finally asks the service to verify the token.
    /// </summary>
    private static void Test4_AttestationTokenValidityAndSignatureVerification(string testDir)
    {
        Console.Write("[Test 4/6] Attestation token cryptographic validity & signature verification... ");

        // The cache is still warm from test 3, so this returns the hash the attestation is
        // expected to embed.
        string currentAsarHash = AsarAttestationService.ComputeAsarSha256();
        string nonceStr = "nonce_" + Guid.NewGuid().ToString("N");
        // Substring(0, 8) keeps the first 8 hex characters of the GUID, so the id is "TEST-HWID-"
        // followed by 8 characters.
        string deviceId = "TEST-HWID-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        // The two middle arguments are passed as null; the assertions only check fields derived
        // from the nonce, the device id, the package hash and the process.
        AttestationResult result = AsarAttestationService.CreateAttestation(nonceStr, null, null, deviceId);

        Assert(!string.IsNullOrEmpty(result.Token), "Attestation token must not be null or empty");
        Assert(result.AsarHash == currentAsarHash, "Attestation AsarHash must match current asar hash");
        Assert(result.DeviceId == deviceId, "Attestation DeviceId must match specified deviceId");
        // The result exposes the device id under two properties, and both must carry the same
        // value.
        Assert(result.DeviceIdSnake == deviceId, "Attestation device_id must match specified deviceId");
        Assert(result.Nonce == nonceStr, "Attestation Nonce must match specified nonce");
        Assert(result.SidecarPid == Environment.ProcessId, "SidecarPid must match current ProcessId");
        Assert(result.SidecarVersion == "2.8.3", "SidecarVersion must match constant");

        // Verify decoded payload manually
        var parts = result.Token.Split('.');
        // The token format is payload.signature with exactly one dot, so Split must give two
        // parts.
        Assert(parts.Length == 2, $"Token must consist of exactly 2 dot-separated parts, got {parts.Length}");

        // The payload segment is Base64Url-encoded JSON. Decoding and deserializing it confirms
        // that the signed claims themselves match, not just the result object's properties.
        byte[] decodedPayloadBytes = AsarAttestationService.Base64UrlDecode(parts[0]);
        AttestationTokenPayload? decodedPayload = JsonSerializer.Deserialize<AttestationTokenPayload>(decodedPayloadBytes);
        Assert(decodedPayload != null, "Decoded payload must deserialize to AttestationTokenPayload");
        Assert(decodedPayload.Version == 1, "Payload version must be 1");
        Assert(decodedPayload.Nonce == nonceStr, "Payload nonce must match");
        Assert(decodedPayload.DeviceId == deviceId, "Payload device_id must match");
        Assert(decodedPayload.AsarHash == currentAsarHash, "Payload asar_hash must match");
        Assert(decodedPayload.SidecarPid == Environment.ProcessId, "Payload sidecar_pid must match");
        Assert(decodedPayload.SidecarVersion == "2.8.3", "Payload sidecar_ver must match");

        // Verify via service
        bool validOk = AsarAttestationService.VerifyAttestationToken(result.Token, expectedAsarHash: currentAsarHash);
        // Verification receives the current hash as the expected one, so a genuine token has to
        // pass that comparison as well as the signature check.
        Assert(validOk, "VerifyAttestationToken must succeed for genuinely generated token");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Builds one genuine token, then checks that verification rejects each of these: altered
    /// payloads under the old signature, one changed signature character, a stale but correctly
    /// signed payload, a signature made with another key, and three malformed strings. It ends with
    /// the parent-process blocklist and the host-invocation policy.
    /// </summary>
    private static void Test5_TokenTamperingRejection(string testDir)
    {
        Console.Write("[Test 5/6] Token tampering rejection (anti-spoofing & anti-replay)... ");

        string currentAsarHash = AsarAttestationService.ComputeAsarSha256();

        // Create valid token
        AttestationResult validResult = AsarAttestationService.CreateAttestation("tamper-test-nonce", null, null, "DEV-SECURE-999");
        // Test 4 already asserted that tokens are non-empty, hence the null-forgiving operator.
        // The original signature is reused below with altered payloads.
        string token = validResult.Token!;
        var parts = token.Split('.');
        string encodedPayload = parts[0];
        string signature = parts[1];

        // 1. Tamper with asar_hash inside payload
        byte[] rawPayloadBytes = AsarAttestationService.Base64UrlDecode(encodedPayload);
        AttestationTokenPayload? tamperedPayloadObj = JsonSerializer.Deserialize<AttestationTokenPayload>(rawPayloadBytes);
        // Only the payload changes while the old signature is kept, so the signature no longer
        // matches what is presented.
        tamperedPayloadObj!.AsarHash = "0000000000000000000000000000000000000000000000000000000000000000";
        string reEncodedTamperedPayload = AsarAttestationService.Base64UrlEncode(JsonSerializer.Serialize(tamperedPayloadObj));

        Assert(!AsarAttestationService.VerifyAttestationToken($"{reEncodedTamperedPayload}.{signature}", expectedAsarHash: currentAsarHash),
               "Tampered asar_hash token MUST BE REJECTED");

        // 2. Tamper with device_id
        tamperedPayloadObj.AsarHash = currentAsarHash;
        // The hash is put back first so this case differs from the genuine payload only in device
        // id. The expected hash is null here, so the hash comparison is not what this case
        // exercises.
        tamperedPayloadObj.DeviceId = "ATTACKER-STOLEN-MACHINE-ID";
        string reEncodedTamperedHardware = AsarAttestationService.Base64UrlEncode(JsonSerializer.Serialize(tamperedPayloadObj));

        Assert(!AsarAttestationService.VerifyAttestationToken($"{reEncodedTamperedHardware}.{signature}", expectedAsarHash: null),
               "Tampered device_id token MUST BE REJECTED");

        // 3. Tamper with signature
        char flippedChar = signature[signature.Length - 1] == '0' ? '1' : '0';
        // Replaces the last signature character with '0', or with '1' if it already was '0', so
        // the character always changes; for example, a signature ending in "c7" ends in "c0".
        string corruptedSignature = $"{encodedPayload}.{signature.Substring(0, signature.Length - 1)}{flippedChar}";
        Assert(!AsarAttestationService.VerifyAttestationToken(corruptedSignature, expectedAsarHash: null),
               "Corrupted signature MUST BE REJECTED");

        // 4. Expired token (timestamp older than 300s freshness window)
        long oldTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 400L;
        // This payload is 400 seconds old, 100 seconds past the 300-second window. It is signed
        // below with the real key, leaving age as the only reason to reject it.
        var expiredPayload = new AttestationTokenPayload
        {
            Version = 1,
            Timestamp = oldTimestamp,
            Nonce = "expired-nonce",
            DeviceId = "DEV-SECURE-999",
            AsarHash = currentAsarHash,
            SidecarPid = Environment.ProcessId,
            SidecarVersion = "2.8.3"
        };
        string encodedExpired = AsarAttestationService.Base64UrlEncode(JsonSerializer.Serialize(expiredPayload));
        // A null secret gives the key the stale payload is signed with, so that the signature on
        // the stale payload is valid.
        string derivedKey = AsarAttestationService.DeriveAttestationKey(null);
        
        // Compute signature for expired payload
        string msgToSignExpired = $"v1|{oldTimestamp}|expired-nonce|DEV-SECURE-999|{currentAsarHash}|{Environment.ProcessId}|2.8.3";
        // The signed message is the fields joined by '|' in this order: "v1", timestamp, nonce,
        // device id, asar hash, pid and version. Order and separators must match the service's
        // format for the signature to be valid.
        string expiredSignature = AsarAttestationService.ComputeSignature(msgToSignExpired, derivedKey);

        Assert(!AsarAttestationService.VerifyAttestationToken($"{encodedExpired}.{expiredSignature}", expectedAsarHash: null),
               "Token older than 300s MUST BE REJECTED");

        // 5. Wrong Key / Client-provided expected hash mismatch
        string wrongKey = AsarAttestationService.DeriveAttestationKey("wrong_attacker_secret_key");
        // Same fields as the genuine token, so the forged signature differs from a valid one only
        // by the key used.
        string msgWrongKey = $"v1|{validResult.Timestamp}|tamper-test-nonce|DEV-SECURE-999|{currentAsarHash}|{Environment.ProcessId}|2.8.3";
        string forgedSignature = AsarAttestationService.ComputeSignature(msgWrongKey, wrongKey);

        Assert(!AsarAttestationService.VerifyAttestationToken($"{encodedPayload}.{forgedSignature}", expectedAsarHash: null),
               "Token signed with wrong key MUST BE REJECTED");

        // 6. Malformed token without '.' separator
        Assert(!AsarAttestationService.VerifyAttestationToken("malformed_token_without_dot", expectedAsarHash: null),
               "Malformed token must be rejected");

        // 7. Empty parts
        Assert(!AsarAttestationService.VerifyAttestationToken(".", expectedAsarHash: null),
               "Empty token parts must be rejected");

        // 8. Invalid base64 payload
        Assert(!AsarAttestationService.VerifyAttestationToken("invalid_base64.signature", expectedAsarHash: null),
               "Invalid base64 payload must be rejected");

        // 9. Check Blocked Parent Process Names
        Assert(AsarAttestationService.IsBlockedParentProcessName("cmd.exe"), "cmd.exe must be blocked");
        // Shells, the file explorer and a bare node runtime are treated as disallowed parents,
        // while the packaged browser executable name must not be blocked.
        Assert(AsarAttestationService.IsBlockedParentProcessName("powershell.exe"), "powershell.exe must be blocked");
        Assert(AsarAttestationService.IsBlockedParentProcessName("explorer.exe"), "explorer.exe must be blocked");
        Assert(AsarAttestationService.IsBlockedParentProcessName("node.exe"), "node.exe must be blocked");
        Assert(!AsarAttestationService.IsBlockedParentProcessName("VALLELIN IT Browser.exe"), "VALLELIN IT Browser.exe must be allowed");

        // 10. Check Host Invocation Policy
        Assert(!AsarAttestationService.IsAuthorizedHostInvocation(Array.Empty<string>()), "Direct invocation without --electron-ipc must be rejected");
        // The override arguments fix packaging, path match and signing in favour of the caller, so
        // each case below differs only by parent name. The empty-argument case above fails on the
        // missing flag alone.
        Assert(!AsarAttestationService.IsAuthorizedHostInvocation(new[] { "--electron-ipc" }, isPackagedOverride: true, parentProcessNameOverride: "node.exe", invokerPathMatchesOverride: true, invokerSignedOverride: true),
               "Packaged mode must reject node.exe");
        Assert(!AsarAttestationService.IsAuthorizedHostInvocation(new[] { "--electron-ipc" }, isPackagedOverride: true, parentProcessNameOverride: "evil_launcher.exe", invokerPathMatchesOverride: true, invokerSignedOverride: true),
               "Packaged mode must reject arbitrary unlisted executable");
        // This is the positive control: with every override favourable and the expected parent
        // name, authorization succeeds. That shows the two rejections above come from the parent
        // name.
        Assert(AsarAttestationService.IsAuthorizedHostInvocation(new[] { "--electron-ipc" }, isPackagedOverride: true, parentProcessNameOverride: "VALLELIN IT Browser.exe", invokerPathMatchesOverride: true, invokerSignedOverride: true),
               "Packaged mode must allow VALLELIN IT Browser.exe");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Points the service at the package file again with an empty cache and warms it with one
    /// attestation. It then times 100 more and requires unique nonces, a stable hash, no further
    /// disk reads and an average under 1 ms. It also checks IPC command parsing and the test-mode
    /// gate.
    /// </summary>
    private static void Test6_FreshNonceSubMillisecondDeviceIdAndIpc(string testDir)
    {
        Console.Write("[Test 6/6] Fresh <1ms nonce generation, device_id alignment, env gate & IPC... ");

        string asarPath = Path.Combine(testDir, "app.asar");
        AsarAttestationService.ResetCache();
        AsarAttestationService.SetAsarPathForTesting(asarPath);

        // 1. Warmup compute
        var first = AsarAttestationService.CreateAttestation(null, null, null, "DEV-CONCURRENT-01");
        // The warmup is the only cold read, which keeps file IO out of the timed loop.
        Assert(AsarAttestationService.ComputeCount == 1, "Warmup should compute ASAR hash once");

        var uniqueNonces = new HashSet<string>();
        // Only the 100 cached attestations are timed, so avgMs is the total divided by 100; for
        // example, 42 ms total gives 0.420 ms per token.
        var sw = Stopwatch.StartNew();

        for (int i = 0; i < 100; i++)
        {
            // A null nonce leaves generation to the service; the HashSet below catches any repeat
            // across the 100 calls.
            var attest = AsarAttestationService.CreateAttestation(null, null, null, "DEV-CONCURRENT-01");

            // Assert device_id alignment
            Assert(attest.DeviceId == "DEV-CONCURRENT-01", "DeviceId must match override");
            Assert(attest.DeviceIdSnake == "DEV-CONCURRENT-01", "device_id must match override");

            // Ensure nonces are unique and non-empty
            Assert(!string.IsNullOrEmpty(attest.Nonce), "Nonce must not be empty");
            // HashSet.Add returns false for a value already present, which turns a repeated nonce
            // into a failed assertion.
            Assert(uniqueNonces.Add(attest.Nonce), "Each token must have a unique nonce");

            // Ensure cached hash is consistent
            Assert(attest.AsarHash == first.AsarHash, "Cached ASAR hash must match");
        }
        sw.Stop();

        double avgMs = sw.Elapsed.TotalMilliseconds / 100.0;
        
        // Assert no additional ASAR reads occurred after cache was warm!
        Assert(AsarAttestationService.ComputeCount == 1, $"ComputeCount must stay 1, got {AsarAttestationService.ComputeCount}");
        
        // The bound is strict: an average of exactly 1.000 ms fails.
        Assert(avgMs < 1.0, $"Average cached attestation time must be <1ms, got {avgMs:F3}ms");

        // 2. IPC Serialization Test
        string jsonCmd = "{\"action\":\"attest_asar\",\"data\":{\"device_id\":\"DEV-1\",\"nonce\":\"N-1\"}}";
        // Uses the IpcJsonContext serializer metadata; the nested data object stays as JSON and is
        // read by property name below.
        var deserialized = JsonSerializer.Deserialize(jsonCmd, IpcJsonContext.Default.IpcCommand);
        Assert(deserialized != null && deserialized.Action == "attest_asar", "IpcCommand must deserialize action=attest_asar");
        // This line runs only after the previous assertion has confirmed deserialized is non-null,
        // so dereferencing it is reached only on that path.
        Assert(deserialized.Data.HasValue && deserialized.Data.Value.GetProperty("device_id").GetString() == "DEV-1", "IpcCommand Data must preserve device_id");

        // 3. Env Gate Test
        Assert(AsarAttestationService.IsAuthorizedDevOrTestMode(), "Test mode must enable IsAuthorizedDevOrTestMode");

        // The per-token average is printed with three decimals next to the result.
        Console.WriteLine($"PASSED ({avgMs:F3}ms/token)");
    }

    /// <summary>
    /// Throws rather than returning, so the first failure aborts the remaining checks and Run
    /// reports its message and stack trace.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception($"Assertion failed: {message}");
    }
}
