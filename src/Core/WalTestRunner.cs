/*
 * Checks a write-ahead journal that backs the undo of system lockdown changes. Operations run
 * through an OperationManager that writes each operation's pre-image to a JSON journal on disk,
 * rolls earlier operations back newest-first when one fails, and deletes the journal once
 * everything is reverted. RecoverFromCrash replays a leftover journal at startup. Run redirects
 * the journal into a temp directory through the static JournalDirectory and runs five checks in
 * order, returning 0 or 1. A fake operation records its calls in a shared static log, and an
 * in-memory registry adapter stands in for the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WelbeTix.Core;
using WelbeTix.Core.Operations;

namespace WelbeTix.Core;

/// <summary>
/// Test runner for Write-Ahead Log (WAL) pre-image crash recovery design.
/// Proves:
/// 1. RegistryLockdownOperation and TaskbarLockdownOperation behave as IOperations
/// 2. WAL journal (recovery_journal.json) is persisted on Execute and deleted after revert
/// 3. In-memory LIFO rollback fires on mid-flight exception
/// 4. Post-crash RecoverFromCrash queries journal on next startup, reverts state, and deletes journal
/// </summary>
public static class WalTestRunner
{
    /// <summary>
    /// A simple test operation to verify in-memory WAL behaviors without OS dependencies or UAC prompts.
    /// </summary>
    private class TestOperation : IOperation
    {
        /// <summary>
        /// A new GUID per instance gives each journal entry its own id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "TestOperation";
        public string OperationType => "TestOperation";

        public Dictionary<string, object> PreImage { get; set; } = new();
        public Dictionary<string, object> PostImage { get; set; } = new();
        /// <summary>
        /// These views return the same dictionary objects as PreImage and PostImage, not copies.
        /// </summary>
        public object PreImageState { get => PreImage; }
        public object? PostImageState { get => PostImage; }

        public bool ShouldFail { get; set; }
        public bool PerformCalled { get; private set; }
        public bool RevertCalled { get; private set; }
        /// <summary>
        /// Keeps the dictionary Revert was handed, so a test can see which state an operation was
        /// rolled back with.
        /// </summary>
        public Dictionary<string, object>? RevertedWithState { get; private set; }

        /// <summary>
        /// Static and shared by every instance, so a test must clear it before relying on order, as
        /// test 2 does.
        /// </summary>
        public static List<string> ExecutionLog { get; } = new();

        /// <summary>
        /// Returns a copy, so later changes to PreImage do not alter a state already captured.
        /// </summary>
        public Dictionary<string, object> CaptureState()
        {
            return new Dictionary<string, object>(PreImage);
        }

        /// <summary>
        /// Logs the call before the failure check, so a failing operation still shows up in the
        /// log; with ShouldFail set it throws instead of returning false.
        /// </summary>
        public bool Perform()
        {
            PerformCalled = true;
            ExecutionLog.Add($"Perform:{Name}");
            if (ShouldFail)
            {
                throw new InvalidOperationException($"Simulated failure in {Name}");
            }
            return true;
        }

        public bool Revert()
        {
            return Revert(PreImage);
        }

        /// <summary>
        /// Always succeeds; it only records that it ran and which state it received.
        /// </summary>
        public bool Revert(Dictionary<string, object>? savedState)
        {
            RevertCalled = true;
            RevertedWithState = savedState;
            ExecutionLog.Add($"Revert:{Name}");
            return true;
        }
    }

    /// <summary>
    /// Sets up an isolated journal location, runs the checks in order, and maps success to 0 and
    /// any exception to 1.
    /// </summary>
    public static int Run()
    {
        Console.WriteLine("=================================================================");
        Console.WriteLine("  VALLELIN IT BROWSER - SEB WAL & CRASH RECOVERY TEST SUITE");
        Console.WriteLine("=================================================================");

        // Set up isolated temp test directory
        string testDir = Path.Combine(Path.GetTempPath(), "vallelin_wal_test_" + Guid.NewGuid().ToString("N"));
        // A unique directory per run keeps this journal apart from any other run's journal.
        Directory.CreateDirectory(testDir);

        // Redirect journal to isolated temp dir
        OperationManager.JournalDirectory = testDir;

        try
        {
            // Tests 1, 2 and 4 each finish with the journal deleted, so the next test starts
            // without a leftover file; test 3 writes its own journal directly.
            Test1_WalAtomicWriteAndPersistence();
            Test2_LifoRollbackOnFailure();
            Test3_PostCrashRecovery();
            Test4_AtomicReplaceAndAntiTornWrite();
            Test5_DefensivePreImagePoisoningPrevention();

            Console.WriteLine("\n[WAL TEST RESULT] ALL 5 WAL & CRASH RECOVERY VERIFICATION CHECKS PASSED (100%)!");
            Console.WriteLine("=================================================================");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"\n[WAL TEST FAILED] {ex.Message}\n{ex.StackTrace}");
            return 1;
        }
        finally
        {
            // Cleanup test directory
            try
            {
                // Errors during cleanup are swallowed so they cannot change the exit code already
                // returned.
                if (Directory.Exists(testDir))
                {
                    Directory.Delete(testDir, true);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Executes one fake operation and reads the journal back from disk. It expects one entry named
    /// after the operation, status Applied and the captured pre-image key, and expects RevertAll to
    /// delete the file.
    /// </summary>
    private static void Test1_WalAtomicWriteAndPersistence()
    {
        Console.Write("[Test 1/4] WAL Atomic Pre-Image Write & Disk Persistence... ");

        var manager = new OperationManager();
        // The null value checks that a null entry does not stop the pre-image from being written;
        // only the key is asserted below.
        var op = new TestOperation
        {
            Name = "Op1_RegistryTest",
            PreImage = new Dictionary<string, object> { ["DisableTaskMgr"] = 0, ["NoWinKeys"] = null! }
        };

        // 1. Execute operation
        bool success = manager.Execute(op);
        Assert(success, "Execute op should return true");
        Assert(op.PerformCalled, "op.Perform() must be called");

        // 2. Verify journal file exists on disk
        Assert(File.Exists(OperationManager.JournalFilePath), "recovery_journal.json must exist after Execute");

        // 3. Read and verify journal content
        string json = File.ReadAllText(OperationManager.JournalFilePath);
        // Uses default serializer options, so the journal's property names must match
        // OperationJournalEntry as declared.
        var entries = JsonSerializer.Deserialize<List<OperationJournalEntry>>(json);
        Assert(entries != null && entries.Count == 1, "Journal must contain exactly 1 entry");
        Assert(entries[0].Name == "Op1_RegistryTest", "Journal entry name must match");
        Assert(entries[0].Status == "Applied", "Journal entry status must be Applied");
        Assert(entries[0].PreImageState.ContainsKey("DisableTaskMgr"), "PreImageState must preserve captured key");

        // 4. Revert and verify journal file is deleted
        manager.RevertAll();
        // The journal must not outlive a complete revert.
        Assert(!File.Exists(OperationManager.JournalFilePath), "Journal file must be deleted after RevertAll()");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Applies two operations and then a third that throws. The exception must reach the caller,
    /// both earlier operations must have been reverted newest-first, and the journal must be gone.
    /// </summary>
    private static void Test2_LifoRollbackOnFailure()
    {
        Console.Write("[Test 2/4] LIFO Rollback on Mid-flight Failure... ");
        // Cleared because ExecutionLog is static and test 1 has already written to it.
        TestOperation.ExecutionLog.Clear();

        var manager = new OperationManager();
        var opA = new TestOperation { Name = "FirstOp" };
        var opB = new TestOperation { Name = "SecondOp" };
        var opC = new TestOperation { Name = "ThirdOp_Faulty", ShouldFail = true };

        manager.Execute(opA);
        manager.Execute(opB);

        bool exceptionThrown = false;
        try
        {
            // Only InvalidOperationException, the type TestOperation throws, is caught; any other
            // type escapes and fails the whole run.
            manager.Execute(opC);
        }
        catch (InvalidOperationException)
        {
            exceptionThrown = true;
        }

        Assert(exceptionThrown, "Exception must be thrown on faulty operation");

        // Verify LIFO execution log:
        // 1. Perform:FirstOp
        // 2. Perform:SecondOp
        // 3. Perform:ThirdOp_Faulty (fails)
        // 4. Revert:SecondOp (LIFO: B reverted first because it was applied last)
        // 5. Revert:FirstOp (LIFO: A reverted last)
        Assert(opB.RevertCalled, "SecondOp must have been reverted");
        Assert(opA.RevertCalled, "FirstOp must have been reverted");

        // IndexOf gives each entry's first position; comparing the two positions checks revert
        // order, not just that both reverts ran.
        int indexRevertB = TestOperation.ExecutionLog.IndexOf("Revert:SecondOp");
        int indexRevertA = TestOperation.ExecutionLog.IndexOf("Revert:FirstOp");

        Assert(indexRevertB >= 0 && indexRevertA >= 0, "Both operations must be reverted");
        Assert(indexRevertB < indexRevertA, "SecondOp (applied last) must be reverted BEFORE FirstOp (LIFO)");

        // Journal must be deleted after full rollback
        Assert(!File.Exists(OperationManager.JournalFilePath), "Journal file must be cleaned after rollback");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Simulates a crash by writing a journal by hand while the registry still holds locked values.
    /// RecoverFromCrash then runs with a factory that maps each stored type name to an operation
    /// instance. It must report two recovered entries, delete the journal and restore the registry
    /// values.
    /// </summary>
    private static void Test3_PostCrashRecovery()
    {
        Console.Write("[Test 3/4] Startup Crash Recovery from Leftover Journal... ");

        // Setup mock registry state
        var mockInMemoryReg = new InMemoryRegistryAdapter();
        // Both values start at 1, so a 0 for DisableTaskMgr and a missing NoWinKeys afterwards can
        // only come from recovery.
        mockInMemoryReg.SetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", 1, 4);
        mockInMemoryReg.SetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoWinKeys", 1, 4);

        // Simulate a leftover journal from a crashed run
        var entries = new List<OperationJournalEntry>
        {
            new()
            {
                // Pre-image keys are the registry path and value name joined by a backslash. The
                // assertions after recovery expect 0 to be written back and the null entry to end
                // up absent.
                Id = Guid.NewGuid().ToString("N"),
                Name = "Windows Registry Security Policies",
                OperationType = "RegistryLockdown",
                TypeName = "RegistryLockdownOperation",
                Status = "Applied",
                PreImageState = new Dictionary<string, object>
                {
                    [@"Software\Microsoft\Windows\CurrentVersion\Policies\System\DisableTaskMgr"] = 0,
                    [@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\NoWinKeys"] = null!
                },
                LoggedAt = DateTime.UtcNow.AddMinutes(-5)
            },
            new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Windows Taskbar Lockdown",
                OperationType = "TaskbarLockdown",
                TypeName = "TaskbarLockdownOperation",
                Status = "Applied",
                PreImageState = new Dictionary<string, object>
                {
                    ["Shell_TrayWnd_Visible"] = true
                },
                LoggedAt = DateTime.UtcNow.AddMinutes(-4)
            }
        };

        // Indentation is for readability only; the property names are the defaults the manager
        // reads.
        string json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(OperationManager.JournalFilePath, json);

        Assert(File.Exists(OperationManager.JournalFilePath), "Leftover journal file must exist before recovery");

        // Execute post-crash recovery
        int recoveredCount = OperationManager.RecoverFromCrash(typeName =>
        {
            // The factory receives each entry's TypeName and returns null for names it does not
            // know. The registry operation gets the in-memory adapter, so recovery writes land
            // where the assertions read.
            if (typeName == "RegistryLockdownOperation")
                return new RegistryLockdownOperation(mockInMemoryReg);
            if (typeName == "TaskbarLockdownOperation")
                return new TaskbarLockdownOperation();
            return null;
        });

        // Two journal entries in and two recovered out means both type names resolved through the
        // factory.
        Assert(recoveredCount == 2, $"Expected 2 recovered operations, got {recoveredCount}");
        Assert(!File.Exists(OperationManager.JournalFilePath), "recovery_journal.json must be securely deleted after crash recovery");

        // Verify registry state was completely rewound to pre-image
        Assert(Convert.ToInt32(mockInMemoryReg.GetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr")) == 0, "DisableTaskMgr must be restored to 0");
        Assert(mockInMemoryReg.GetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoWinKeys") == null, "NoWinKeys must be deleted (null)");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Executes 25 operations on one manager and rereads the journal after each call. It expects
    /// the journal to parse and hold exactly i + 1 entries, for example 3 entries after the third
    /// call, so the file is whole and readable between calls.
    /// </summary>
    private static void Test4_AtomicReplaceAndAntiTornWrite()
    {
        Console.Write("[Test 4/4] Atomic Replace & Anti-Torn-Write Concurrency... ");

        var manager = new OperationManager();

        // Perform multiple rapid executions and verify file is NEVER torn/corrupt
        for (int i = 0; i < 25; i++)
        {
            var op = new TestOperation { Name = $"StressOp_{i}", PreImage = new Dictionary<string, object> { [$"Key_{i}"] = i } };
            manager.Execute(op);

            // Verify journal can always be read back perfectly (never corrupted)
            string json = File.ReadAllText(OperationManager.JournalFilePath);
            var parsed = JsonSerializer.Deserialize<List<OperationJournalEntry>>(json);
            Assert(parsed != null && parsed.Count == i + 1, "Journal must parse cleanly without corruption at every step");
        }

        // Undoes all 25 operations, after which the journal must be gone.
        manager.RevertAll();
        Assert(!File.Exists(OperationManager.JournalFilePath), "Journal must be deleted after stress test revert");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Seeds the registry with values already in their locked state, as if left over after a crash.
    /// CaptureState must not record them as the pre-image: the locked policy values become null,
    /// and the touchpad value found at 0 is recorded as 1. Revert must then remove the policies and
    /// set the touchpad value to 1.
    /// </summary>
    private static void Test5_DefensivePreImagePoisoningPrevention()
    {
        Console.Write("[Test 5/5] Defensive Pre-Image Anti-Poisoning & Self-Healing... ");

        var inMemorySys = new InMemoryRegistryAdapter();
        // Maliciously/crash-poisoned states (already 1)
        inMemorySys.SetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", 1, 4);
        inMemorySys.SetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableRegistryTools", 1, 4);
        inMemorySys.SetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoWinKeys", 1, 4);
        // For AllowEdgeSwipe the locked value is 0, so 0 is the value that must not be kept as its
        // pre-image.
        inMemorySys.SetValue(@"Software\Policies\Microsoft\Windows\EdgeUI", "AllowEdgeSwipe", 0, 4);
        inMemorySys.SetValue(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad", "ThreeFingerSlideEnabled", 0, 4);

        // The operation is built on the in-memory adapter, so the assertions below read what it
        // writes.
        var op = new RegistryLockdownOperation(inMemorySys);

        // Capture State: MUST NOT record 1 as pre-image! MUST normalize to null or healed 1
        var preImage = op.CaptureState();
        // Pre-image keys are the full registry path plus the value name, the same form as the
        // journal entries in test 3.
        Assert(preImage[@"Software\Microsoft\Windows\CurrentVersion\Policies\System\DisableTaskMgr"] == null, "DisableTaskMgr pre-image must be null when currently 1");
        Assert(preImage[@"Software\Microsoft\Windows\CurrentVersion\Policies\System\DisableRegistryTools"] == null, "DisableRegistryTools pre-image must be null when currently 1");
        Assert(preImage[@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\NoWinKeys"] == null, "NoWinKeys pre-image must be null when currently 1");
        Assert(preImage[@"Software\Policies\Microsoft\Windows\EdgeUI\AllowEdgeSwipe"] == null, "AllowEdgeSwipe pre-image must be null when currently 0");
        // Convert.ToInt32 accepts whichever numeric type the pre-image holds, so the check does
        // not depend on how the 1 was boxed.
        Assert(Convert.ToInt32(preImage[@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\ThreeFingerSlideEnabled"]) == 1, "ThreeFingerSlideEnabled pre-image must be healed to 1 when currently 0");

        // Revert: MUST delete policies which didn't exist before
        op.Revert();

        // Verify policy keys are gone / disabled
        Assert(inMemorySys.GetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr") == null, "DisableTaskMgr must be deleted on revert");
        Assert(inMemorySys.GetValue(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoWinKeys") == null, "NoWinKeys must be deleted on revert");
        // Touchpad setting MUST be healed/restored to 1 on revert!
        Assert(Convert.ToInt32(inMemorySys.GetValue(@"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad", "ThreeFingerSlideEnabled")) == 1, "ThreeFingerSlideEnabled must be restored to 1 on revert");

        Console.WriteLine("PASSED");
    }

    /// <summary>
    /// Throws so the first failed check stops the run and Run's catch reports it.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            throw new Exception($"Assertion failed: {message}");
        }
    }
}
