/*
 * Backs up and restores the application's data directory, and decides for each official-site
 * account whether its browser profile on this computer can be kept after a restore. At backup
 * time, CaptureOrigin records each account's identity and managed browser directory, encrypted for
 * the current Windows user. At restore time, Plan checks that record against the source directory,
 * and Apply turns the plan into a bindings file and cleared browser settings. Automatic backup
 * compares a Dirty token with a Completed token to know when work is pending. BackupDataGuard
 * serializes every read-modify-write of the shared XML state files, and WriteAtomic replaces each
 * file in one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace PatentRuntime {
  public static partial class ProgramCore {
    #region 本机浏览器来源
    public static partial class PatentBackupBrowsers {
      /// <summary>
      /// A manual account is usable if its named profile folder exists under the managed browser's
      /// user-data root for its browser kind. An account with no profile folder is usable only if
      /// its id is "legacy" or its environment is explicit.
      /// </summary>
      private static bool UsableManual(OfficialAccountProfile profile) {
        if (!string.IsNullOrEmpty(profile.ProfileDirectory))
          return ExistingDirectory(Path.Combine(OfficialManagedBrowser.UserDataDirectory(profile.BrowserKind), profile.ProfileDirectory));
        return profile.Id == "legacy" || OfficialAccountProfile.ExplicitEnvironment(profile.BrowserEnvironment);
      }

      private const string BindingsFile = "browser-bindings.xml";
      /// <summary>
      /// Fixed secondary entropy passed to both Protect and Unprotect; changing it makes every
      /// existing proof fail to decrypt, so ReadOrigin returns null for it.
      /// </summary>
      private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Stan.PatentFeeMonitor.LocalBrowserOrigin.v1");

      /// <summary>
      /// Returns the full path of the browser directory kept for the account, or null when there is
      /// no bindings file or no entry for the account. It throws when the file is malformed or the
      /// kept directory has gone.
      /// </summary>
      public static string FindBinding(string directory, string accountId) {
        string path = Path.Combine(directory, BindingsFile);
        if (!File.Exists(path)) return null;
        List<PatentLocalBrowserBinding> value = PatentBackup.Deserialize<List<PatentLocalBrowserBinding>>(PatentBackup.ReadBounded(path));
        // One bad entry rejects the whole file: more than 20 entries, a null or invalid id, a
        // non-local path, or a repeated id.
        if (value == null || value.Count > 20 || value.Any(x => x == null || !OfficialAccountProfile.ValidId(x.Id) || !LocalPath(x.AccountDirectory))
            || value.Select(x => x.Id).Distinct().Count() != value.Count)
          throw new InvalidDataException("本机浏览器绑定记录无效。");
        PatentLocalBrowserBinding binding = value.FirstOrDefault(x => x.Id == accountId);
        if (binding == null) return null;
        if (!ExistingDirectory(binding.AccountDirectory))
          throw new InvalidDataException("保留的浏览器目录已不存在，请重新配置此账号环境。");
        return Path.GetFullPath(binding.AccountDirectory);
      }

      /// <summary>
      /// Records the machine name, the full source directory, and each account's identity and
      /// managed directory, then encrypts them with DPAPI CurrentUser scope so only the same
      /// Windows user can read them back.
      /// </summary>
      public static byte[] CaptureOrigin(string directory, PatentBackupDocument data) {
        PatentBrowserOrigin value = new PatentBrowserOrigin { Computer = Environment.MachineName, SourceDirectory = Path.GetFullPath(directory) };
        foreach (OfficialAccountProfile profile in data.Query.Accounts) {
          string accountDir = null;
          if (profile.ManagedBrowser) {
            // A managed directory that cannot be resolved leaves accountDir null instead of
            // stopping the capture.
            try { accountDir = new OfficialManagedBrowser(directory, profile.BrowserKind).AccountDirectory(profile.Id); }
            catch (IOException) { } catch (InvalidDataException) { }
          }
          value.Accounts.Add(new PatentBrowserOriginAccount {
            Id = profile.Id, Identity = Identity(profile, Login(data, profile.Id)), AccountDirectory = accountDir
          });
        }
        byte[] raw = PatentBackup.Serialize(value);
        // The finally clears the plaintext XML even when Protect throws.
        try { return ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser); }
        finally { Array.Clear(raw, 0, raw.Length); }
      }

      /// <summary>
      /// Returns null rather than throwing for every unusable proof: empty, over 64 KiB,
      /// undecryptable, unparsable, from another machine name, with a non-local source, or with
      /// more than 20 accounts, invalid ids or duplicate ids.
      /// </summary>
      private static PatentBrowserOrigin ReadOrigin(byte[] proof) {
        if (proof == null || proof.Length == 0 || proof.Length > 65536) return null;
        byte[] raw = null;
        try {
          raw = ProtectedData.Unprotect(proof, Entropy, DataProtectionScope.CurrentUser);
          PatentBrowserOrigin value = PatentBackup.Deserialize<PatentBrowserOrigin>(raw);
          if (value == null || value.Computer != Environment.MachineName || !LocalPath(value.SourceDirectory) || value.Accounts == null || value.Accounts.Count > 20
              || value.Accounts.Any(p => p == null || !OfficialAccountProfile.ValidId(p.Id))
              || value.Accounts.Select(p => p.Id).Distinct().Count() != value.Accounts.Count) return null;
          return value;
        }
        catch (CryptographicException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (InvalidDataException) { return null; }
        finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
      }

      /// <summary>
      /// Reports whether a data directory still holds the same account with the same identity. It
      /// sets root to that account's managed browser directory, and leaves root null for manual
      /// accounts or on failure. I/O, format and access errors count as no match.
      /// </summary>
      private static bool CurrentMatches(string directory, OfficialAccountProfile incoming, OfficialLoginCredential saved, bool requireCredential, out string root) {
        root = null;
        if (!ExistingDirectory(directory) || !File.Exists(Path.Combine(directory, "official-query-state.xml"))) return false;
        OfficialLoginCredential current = null;
        try {
          // Taken under the guard so a concurrent backup or restore of that directory cannot
          // change the state mid-read; nesting inside an outer guard on the same thread is
          // allowed.
          using (BackupDataGuard.Enter(directory)) {
            OfficialAccountProfile profile = OfficialAccountProfile.List(new OfficialQueryStateStore(directory).Load()).FirstOrDefault(p => p.Id == incoming.Id);
            if (profile == null) return false;
            current = new OfficialLoginCredentialStore(directory, incoming.Id, false).Read();
            // With requireCredential, both the backup and the directory must hold a saved login,
            // so two accounts that both lack credentials never match on identity alone.
            if (requireCredential && (saved == null || current == null)) return false;
            if (Identity(profile, current) != Identity(incoming, saved)) return false;
            if (incoming.ManagedBrowser) root = new OfficialManagedBrowser(directory, incoming.BrowserKind).AccountDirectory(incoming.Id);
            return true;
          }
        }
        catch (IOException) { return false; }
        catch (InvalidDataException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        finally { if (current != null) { current.Password = ""; current.Account = ""; } }
      }

      /// <summary>
      /// Decides reuse per account in two ways. If the backup's proof names this account with the
      /// same identity, the source directory is checked and, for managed accounts, must resolve to
      /// the same directory path (case-insensitive). Only when the backup has no proof at all is
      /// the restore target itself checked, and then both sides need a saved login. A proof that is
      /// present but unreadable or from another machine gives no fallback, so nothing is reused.
      /// </summary>
      public static PatentBrowserRestorePlan Plan(string directory, PatentBackupDocument data) {
        PatentBrowserRestorePlan plan = new PatentBrowserRestorePlan();
        // A ledger-only backup returns an empty plan; Apply then writes an empty bindings list.
        if (data.LedgerOnly) return plan;
        PatentBrowserOrigin origin = ReadOrigin(data.LocalBrowserProof);
        foreach (OfficialAccountProfile profile in data.Query.Accounts) {
          PatentBrowserRestoreDecision decision = new PatentBrowserRestoreDecision { Id = profile.Id, Managed = profile.ManagedBrowser };
          plan.Accounts.Add(decision);
          OfficialLoginCredential saved = Login(data, profile.Id);
          string accountDir = null;
          PatentBrowserOriginAccount oldAccount = origin == null ? null : origin.Accounts
            .FirstOrDefault(x => x.Id == profile.Id && x.Identity == Identity(profile, saved));
          bool reusable = oldAccount != null && CurrentMatches(origin.SourceDirectory, profile, saved, false, out accountDir);
          if (reusable && profile.ManagedBrowser)
            reusable = string.Equals(accountDir, oldAccount.AccountDirectory, StringComparison.OrdinalIgnoreCase);
          // The fallback is keyed on the proof bytes being absent, not on ReadOrigin failing.
          if (!reusable && (data.LocalBrowserProof == null || data.LocalBrowserProof.Length == 0))
            reusable = CurrentMatches(directory, profile, saved, true, out accountDir);
          // Even a matching account is reused only if its browser directory or manual profile is
          // usable here; otherwise decision.Reuse stays false.
          if (reusable && (profile.ManagedBrowser ? UsableManaged(accountDir, profile.BrowserKind) : UsableManual(profile))) {
            decision.Reuse = true;
            decision.AccountDirectory = profile.ManagedBrowser ? Path.GetFullPath(accountDir) : null;
          }
        }
        return plan;
      }

      /// <summary>
      /// Apply expects a plan built from the same document, because First throws if a decision's id
      /// is not among its accounts. Reused managed accounts become bindings. All other accounts
      /// lose their browser environment and profile settings, and manual ones are also disabled.
      /// </summary>
      public static void Apply(string directory, PatentBackupDocument data, PatentBrowserRestorePlan plan) {
        List<PatentLocalBrowserBinding> bindings = new List<PatentLocalBrowserBinding>();
        foreach (PatentBrowserRestoreDecision decision in plan.Accounts) {
          OfficialAccountProfile profile = data.Query.Accounts.First(p => p.Id == decision.Id);
          if (decision.Reuse) {
            if (decision.Managed) bindings.Add(new PatentLocalBrowserBinding { Id = decision.Id, AccountDirectory = decision.AccountDirectory });
            continue;
          }
          profile.Environment = "";
          profile.EdgeEnvironment = "";
          profile.ChromeProfileDirectory = "";
          profile.EdgeProfileDirectory = "";
          if (!profile.ManagedBrowser) profile.Enabled = false;
        }
        // Overwrites the bindings file on every apply, so bindings from an earlier restore never
        // carry over.
        PatentBackup.WriteAtomic(Path.Combine(directory, BindingsFile), PatentBackup.Serialize(bindings));
        // A fresh random token is written only when at least one managed account starts without a
        // reused directory.
        if (plan.Accounts.Any(p => p.Managed && !p.Reuse))
          PatentBackup.WriteAtomic(Path.Combine(directory, "browser-generation.txt"), Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
      }
    }
    #endregion

    #region 自动备份
    /// <summary>
    /// Days must be 1–365; both Policy and SavePolicy enforce this range.
    /// </summary>
    public sealed class PatentAutoBackupPolicy {
      public bool Enabled;
      public int Days = 7;
      public bool UseCloud;
      public bool Unencrypted;
      public bool UnencryptedRiskAccepted;
    }

    /// <summary>
    /// A backup is pending while Dirty differs from Completed. BackupDay is the local date of the
    /// last success. RetryAfterUtc holds back retries only while the destination equals
    /// FailureToCloud.
    /// </summary>
    public sealed class PatentAutoBackupState {
      public string Dirty = "";
      public string Completed = "";
      public DateTime ChangedUtc;
      public DateTime? BackupDay;
      public bool LastBackupToCloud = true;
      public DateTime? RetryAfterUtc;
      public bool FailureToCloud = true;
      public string Error = "";
    }

    public static class PatentAutomaticBackup {
      /// <summary>
      /// Shared static message set when Enabled or MarkChanged swallows an error; those methods
      /// then return without throwing. A backup that succeeds clears it.
      /// </summary>
      public static string LastProblem = "";

      public static string LocalBackupDirectory(string directory) {
        return Path.Combine(directory, "automatic-backups");
      }

      /// <summary>
      /// A missing file yields defaults (disabled, 7 days); a file that parses to null or an
      /// out-of-range Days throws.
      /// </summary>
      public static PatentAutoBackupPolicy Policy(string directory) {
        string path = Path.Combine(directory, "auto-backup.xml");
        PatentAutoBackupPolicy value = File.Exists(path)
          ? PatentBackup.Deserialize<PatentAutoBackupPolicy>(PatentBackup.ReadBounded(path))
          : new PatentAutoBackupPolicy();
        if (value == null || value.Days < 1 || value.Days > 365)
          throw new InvalidDataException("自动备份间隔应为 1–365 天。");
        return value;
      }

      /// <summary>
      /// A missing file yields empty Dirty and Completed tokens, which are equal, so nothing is
      /// pending.
      /// </summary>
      public static PatentAutoBackupState State(string directory) {
        string path = Path.Combine(directory, "auto-backup-state.xml");
        return File.Exists(path)
          ? PatentBackup.Deserialize<PatentAutoBackupState>(PatentBackup.ReadBounded(path))
          : new PatentAutoBackupState();
      }

      /// <summary>
      /// Any read or validation error is treated as disabled, and LastProblem is recorded.
      /// </summary>
      public static bool Enabled(string directory) {
        try { return Policy(directory).Enabled; }
        catch { LastProblem = "自动备份设置无法读取，请在备份与恢复中重新保存。"; return false; }
      }

      /// <summary>
      /// Stores a new random Dirty token so it no longer equals Completed, marking a backup
      /// pending. It does nothing while disabled and swallows failures into LastProblem.
      /// </summary>
      public static void MarkChanged(string directory) {
        try {
          using (BackupDataGuard.Enter(directory)) {
            if (!Policy(directory).Enabled) return;
            PatentAutoBackupState state = State(directory);
            state.Dirty = Guid.NewGuid().ToString("N");
            state.ChangedUtc = DateTime.UtcNow;
            PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(state));
          }
        } catch { LastProblem = "自动备份待办记录未保存，请检查数据目录权限并手动备份。"; }
      }

      /// <summary>
      /// A switch between cloud and local since the last success is due at once, even with no
      /// changes. Otherwise a pending change is due if there was never a backup, on the same day as
      /// the last backup, or once Days have passed. Example: Days 7, last backup on day 10: a
      /// change on day 10 is due, a change on day 12 waits until day 17.
      /// </summary>
      public static bool Due(PatentAutoBackupPolicy policy, PatentAutoBackupState state, DateTime today) {
        if (!policy.Enabled) return false;
        if (state.BackupDay != null && state.LastBackupToCloud != policy.UseCloud) return true;
        return state.Dirty != state.Completed && (state.BackupDay == null || today.Date == state.BackupDay.Value.Date
          || today.Date >= state.BackupDay.Value.Date.AddDays(policy.Days));
      }

      /// <summary>
      /// Hashes the settings and account list with each CooldownUntilUtc set to null, so the
      /// signature does not depend on cooldown values.
      /// </summary>
      public static string QuerySignature(OfficialQueryState state) {
        OfficialQueryState copy = new OfficialQueryState {
          Settings = state.Settings,
          Accounts = OfficialAccountProfile.List(state)
        };
        foreach (OfficialAccountProfile profile in copy.Accounts) profile.CooldownUntilUtc = null;
        return PatentBackup.Hash(PatentBackup.Serialize(copy));
      }

      /// <summary>
      /// The unencrypted flags always come from the stored policy, never from the caller. A
      /// non-empty password is saved first and the policy reread, so the checks below see the new
      /// settings. Enabling needs either a stored password or an accepted unencrypted risk.
      /// </summary>
      public static void SavePolicy(string directory, PatentAutoBackupPolicy policy, string password) {
        if (policy.Days < 1 || policy.Days > 365) throw new InvalidDataException("自动备份间隔应为 1–365 天。");
        using (BackupDataGuard.Enter(directory)) {
          PatentAutoBackupPolicy current = Policy(directory);
          if (!string.IsNullOrEmpty(password)) {
            PatentBackupSettings.Save(directory, false, password, false);
            current = Policy(directory);
          }
          policy.Unencrypted = current.Unencrypted;
          policy.UnencryptedRiskAccepted = current.UnencryptedRiskAccepted;
          if (policy.Enabled) {
            if (policy.Unencrypted && !policy.UnencryptedRiskAccepted)
              throw new InvalidDataException("请先在“备份密码”中确认不加密风险，再启用自动备份。");
            if (!policy.Unencrypted && !PatentBackupSettings.HasPassword(directory))
              throw new InvalidDataException("请先设置固定备份密码，或选择不加密并确认风险。");
          }
          PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup.xml"), PatentBackup.Serialize(policy));
          // MarkChanged re-enters the guard on the same thread, which the guard allows.
          if (policy.Enabled) MarkChanged(directory);
        }
      }

      /// <summary>
      /// Returns null on success or when skipped, and an error message on failure. An exclusive
      /// lock file ensures only one run at a time across processes; if it is held, the call returns
      /// null quietly.
      /// </summary>
      public static async Task<string> TryRunAsync(string directory, IStepContext context, bool flush) {
        FileStream lockFile;
        try {
          Directory.CreateDirectory(directory);
          lockFile = new FileStream(Path.Combine(directory, "auto-backup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
        using (lockFile) {
          bool useCloud = false;
          byte[] backup = null;
          try {
            Tuple<string, byte[]> capture = await Task.Run(() => {
              using (BackupDataGuard.Enter(directory)) {
                PatentAutoBackupState state = State(directory);
                PatentAutoBackupPolicy policy = Policy(directory);
                useCloud = policy.UseCloud;
                // Skips when not due, when a failure to the same destination is still within its
                // retry window, or, unless flush is set, when the last change is under 10 seconds
                // old.
                if (!Due(policy, state, DateTime.Today)
                    || (state.FailureToCloud == useCloud && state.RetryAfterUtc.HasValue && state.RetryAfterUtc.Value > DateTime.UtcNow)
                    || (!flush && state.ChangedUtc > DateTime.UtcNow.AddSeconds(-10))) return null;
                PatentBackupDocument document = null;
                try {
                  document = PatentBackup.Capture(directory);
                  // The Dirty token read now is recorded as Completed later. A MarkChanged that
                  // runs during the upload leaves a newer token, so another backup stays pending.
                  // Secrets in the captured document are cleared once it is encoded.
                  return Tuple.Create(state.Dirty, PatentBackupSettings.EncodeConfigured(directory, document));
                } finally { if (document != null) document.ClearSecrets(); }
              }
            }).ConfigureAwait(false);
            if (capture == null) return null;
            backup = capture.Item2;
            // The upload runs outside the data guard and cannot be cancelled.
            if (useCloud) await new PatentBackupCloud(context).UploadAsync(backup, System.Threading.CancellationToken.None).ConfigureAwait(false);
            await Task.Run(() => {
              if (!useCloud) {
                string target = LocalBackupDirectory(directory);
                // The previous latest local backup is kept under the second name by File.Replace.
                PatentBackup.WriteAtomic(Path.Combine(target, "专利年费-最近一次.pfbackup"), backup, Path.Combine(target, "专利年费-上一次.pfbackup"));
              }
              using (BackupDataGuard.Enter(directory)) {
                // State is reread rather than reused, so a Dirty token written during the upload
                // is kept.
                PatentAutoBackupState completed = State(directory);
                completed.Completed = capture.Item1;
                completed.BackupDay = DateTime.Today;
                completed.LastBackupToCloud = useCloud;
                completed.Error = "";
                completed.RetryAfterUtc = null;
                PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(completed));
              }
            }).ConfigureAwait(false);
            LastProblem = "";
            return null;
          }
          catch (Exception ex) {
            // Any failure, capture included, is stored with a one-hour retry delay for this
            // destination. Errors while saving that record are ignored so the message is still
            // returned.
            string message = (useCloud ? "自动云备份未完成：" : "自动备份未完成：") + ex.Message;
            try { using (BackupDataGuard.Enter(directory)) {
              PatentAutoBackupState failed = State(directory);
              failed.Error = message;
              failed.FailureToCloud = useCloud;
              failed.RetryAfterUtc = DateTime.UtcNow.AddHours(1);
              PatentBackup.WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), PatentBackup.Serialize(failed));
            } } catch { }
            return message;
          }
          finally { if (backup != null) Array.Clear(backup, 0, backup.Length); }
        }
      }
    }
    #endregion

    #region 文档与单账号恢复
    public sealed class PatentBackupCredential {
      public string Id { get; set; }
      public OfficialLoginCredential Login { get; set; }
    }

    /// <summary>
    /// LedgerOnly and UnencryptedFile are not serialized, so a read document carries only what its
    /// reader sets. Summary needs Ledger and Query to be non-null.
    /// </summary>
    public sealed class PatentBackupDocument {
      public string Product = "Stan.PatentFeeMonitor";
      public int Version = 1;
      public DateTime CreatedUtc;
      public PatentLedger Ledger;
      public OfficialQueryState Query;
      public PatentAutoBackupPolicy AutomaticBackup = new PatentAutoBackupPolicy();
      public List<PatentBackupCredential> Credentials = new List<PatentBackupCredential>();
      public byte[] LocalBrowserProof;
      [XmlIgnore] public bool LedgerOnly;
      [XmlIgnore] public bool UnencryptedFile;

      public string Summary {
        get {
          return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            + " · " + Ledger.Patents.Count + " 件专利 · " + Query.Accounts.Count + " 个账号 · "
            + Credentials.Count(c => c.Login != null) + " 份登录配置";
        }
      }

      /// <summary>
      /// Blanks account and password strings in place; credentials without a login are skipped.
      /// </summary>
      public void ClearSecrets() {
        foreach (PatentBackupCredential credential in Credentials) {
          if (credential.Login != null) { credential.Login.Account = ""; credential.Login.Password = ""; }
        }
      }
    }

    public sealed class PatentBackupFile { public string Name; public byte[] Data; }
    public sealed class PatentLocalBackupFile {
      public readonly string FilePath;
      public readonly DateTime ModifiedUtc;
      /// <summary>
      /// Captures the path and last-write time once; later changes to the file are not reflected.
      /// </summary>
      public PatentLocalBackupFile(FileInfo file) { FilePath = file.FullName; ModifiedUtc = file.LastWriteTimeUtc; }
      public override string ToString() { return ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " · " + Path.GetFileName(FilePath); }
    }

    public sealed class PatentRestoreJournal {
      public List<PatentBackupFile> Files = new List<PatentBackupFile>();
      public List<PatentBackupCredential> Credentials = new List<PatentBackupCredential>();
    }

    // Serializes backup, restore and automatic backup for one data directory. The
    // guard is reentrant only on the same thread.
    internal sealed class BackupDataGuard : IDisposable {
      /// <summary>
      /// Per-thread nesting depth for each normalized directory, so recovery runs only on the
      /// outermost entry of a thread.
      /// </summary>
      [ThreadStatic] private static Dictionary<string, int> depths;
      private readonly Mutex mutex;
      private readonly string directory;

      private BackupDataGuard(string path) {
        // Full path, trailing separator trimmed, upper-cased: "C:\Data\" and "c:\data" share one
        // key and one mutex name.
        directory = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        mutex = new Mutex(false, "Local\\PatentFeeMonitor.Backup." + PatentBackup.Hash(Encoding.UTF8.GetBytes(directory)));
        // Waits up to 20 seconds, then throws IOException. An abandoned mutex is still owned after
        // the exception, so it counts as acquired.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(20))) throw new IOException("配置正在备份或恢复，请稍后重试。"); }
        catch (AbandonedMutexException) { }
        catch { mutex.Dispose(); throw; }
        if (depths == null) depths = new Dictionary<string, int>();
        int depth;
        depths.TryGetValue(directory, out depth);
        depths[directory] = depth + 1;
        // If recovery throws, Dispose undoes the depth count and releases the mutex before the
        // exception continues.
        try { if (depth == 0) PatentBackup.RecoverInterrupted(path); }
        catch { Dispose(); throw; }
      }

      public static IDisposable Enter(string path) { return new BackupDataGuard(path); }
      /// <summary>
      /// Each nested Enter took the mutex once, and each Dispose releases it once.
      /// </summary>
      public void Dispose() { depths[directory]--; mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    public static partial class PatentBackup {
      /// <summary>
      /// Limit for serialized XML, raw file size and bytes read from any stream.
      /// </summary>
      public const int MaxBytes = 64 * 1024 * 1024;
      private const int Iterations = 210000;
      private const string JournalName = "restore-pending.dpapi";
      private const string LocalExportListFile = "local-backup-files.xml";
      private const int MaxRememberedExports = 30;

      /// <summary>
      /// Lower-case hex SHA-256, always 64 characters.
      /// </summary>
      public static string Hash(byte[] value) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
      }

      /// <summary>
      /// The whole object is serialized before the size check, so the limit only rejects the result
      /// afterwards.
      /// </summary>
      public static byte[] Serialize<T>(T value) {
        using (MemoryStream memory = new MemoryStream()) {
          new XmlSerializer(typeof(T)).Serialize(memory, value);
          if (memory.Length > MaxBytes) throw new InvalidDataException("配置超过 64 MB，请减少历史记录后备份。");
          return memory.ToArray();
        }
      }

      /// <summary>
      /// DTDs are prohibited, no resolver is set, and the character limit stops the reader from
      /// expanding oversized input.
      /// </summary>
      public static T Deserialize<T>(byte[] value) {
        if (value == null || value.Length > MaxBytes) throw new InvalidDataException("备份内容超出限制。");
        using (MemoryStream memory = new MemoryStream(value)) using (XmlReader reader = XmlReader.Create(memory,
          new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes }))
          return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
      }

      /// <summary>
      /// Rejects by file length first, then reads with the streaming limit in case the file grows
      /// during the read.
      /// </summary>
      public static byte[] ReadBounded(string path) {
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          if (file.Length > MaxBytes) throw new InvalidDataException("文件超过 64 MB，未读取。");
          return ReadBounded(file);
        }
      }

      /// <summary>
      /// Checks the limit chunk by chunk, for streams whose length is not known in advance.
      /// </summary>
      private static byte[] ReadBounded(Stream input) {
        using (MemoryStream output = new MemoryStream()) {
          byte[] buffer = new byte[8192];
          int count;
          while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
            if (output.Length + count > MaxBytes) throw new InvalidDataException("解压后的备份超过 64 MB。");
            output.Write(buffer, 0, count);
          }
          return output.ToArray();
        }
      }

      public static void WriteAtomic(string path, byte[] bytes) { WriteAtomic(path, bytes, null); }

      /// <summary>
      /// Writes to a temporary file in the target directory, flushes it to disk, then replaces or
      /// moves it into place. The same-directory temporary file keeps File.Replace on one volume.
      /// If previousPath is given, the old file is kept there. A leftover temporary file is deleted
      /// on failure.
      /// </summary>
      internal static void WriteAtomic(string path, byte[] bytes, string previousPath) {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory);
        string temp = Path.Combine(directory, "backup-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
          using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            output.Write(bytes, 0, bytes.Length);
            output.Flush(true);
          }
          if (File.Exists(path)) File.Replace(temp, path, previousPath);
          else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
      }

      /// <summary>
      /// A missing file or a null result both give an empty list; a malformed file throws.
      /// </summary>
      private static List<string> ReadLocalExportList(string directory) {
        string path = Path.Combine(directory, LocalExportListFile);
        if (!File.Exists(path)) return new List<string>();
        return Deserialize<List<string>>(ReadBounded(path)) ?? new List<string>();
      }
    }
    #endregion
  }
}
