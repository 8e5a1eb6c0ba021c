/*
 * Keeps the backup protection setting and turns backup documents into bytes and back, choosing
 * between encryption with a stored fixed password and acknowledged plaintext. The fixed password
 * is kept in the same credential store (directory, "legacy", true) that HasPassword, Save,
 * EncodeFixed and Decode all open. Save writes the credential before the policy file, so a failure
 * can roll the credential back. Secrets read from the store are blanked once used. The browser
 * types hold per-account restore decisions, and the helpers hash account identities and check
 * local profile folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
namespace PatentRuntime {
  public static partial class ProgramCore {
    
  public static class PatentBackupSettings {
        
        public const string PlainWarning = "不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。";

        /// <summary>
        /// True when the fixed-password credential store already holds a saved configuration.
        /// </summary>
        public static bool HasPassword(string directory) { return new global::PatentRuntime.ProgramCore.OfficialLoginCredentialStore(directory, "legacy", true).HasSavedConfiguration(); }
        
        /// <summary>
        /// Both checks run before the guard is taken, so bad input never touches stored data. The
        /// password length rule applies whenever a password is given, even in plaintext mode.
        /// Choosing plaintext leaves any stored password in place.
        /// </summary>
        public static void Save(string directory, bool unencrypted, string password, bool riskAccepted) {
            if (unencrypted && !riskAccepted) throw new global::System.InvalidOperationException("请先确认不加密备份的风险。");
            if (!global::System.String.IsNullOrEmpty(password) && (password.Length < 10 || password.Length > 1024)) throw new global::System.IO.InvalidDataException("固定备份密码应为 10–1024 个字符。");
            // The guard stays held until the credential, the policy file and the change mark are
            // all written, so other users of the guard never see half of a switch.
            using (global::PatentRuntime.ProgramCore.BackupDataGuard.Enter(directory)) {
                global::PatentRuntime.ProgramCore.PatentAutoBackupPolicy policy = global::PatentRuntime.ProgramCore.PatentAutomaticBackup.Policy(directory);
                global::PatentRuntime.ProgramCore.OfficialLoginCredentialStore store = new global::PatentRuntime.ProgramCore.OfficialLoginCredentialStore(directory, "legacy", true);
                global::PatentRuntime.ProgramCore.OfficialLoginCredential old = null; bool changedCredential = false;
                try {
                    if (!unencrypted) {
                        // The previous credential is kept in old so the catch can put it back. An
                        // empty password with a credential already stored keeps that credential.
                        if (!global::System.String.IsNullOrEmpty(password)) { old = store.Read(); store.Save(new global::PatentRuntime.ProgramCore.OfficialLoginCredential { Account = "固定备份密码", Password = password }); changedCredential = true; }
                        else if (!store.HasSavedConfiguration()) throw new global::System.IO.InvalidDataException("请填写固定备份密码；也可以选择不加密并确认风险。");
                    }
                    // UnencryptedRiskAccepted can only be true while Unencrypted is true, so
                    // switching back to encryption clears the acknowledgement.
                    policy.Unencrypted = unencrypted; policy.UnencryptedRiskAccepted = unencrypted && riskAccepted;
                    byte[] policyXml = global::PatentRuntime.ProgramCore.PatentBackup.Serialize(policy);
                    global::PatentRuntime.ProgramCore.PatentBackup.WriteAtomic(global::System.IO.Path.Combine(directory, "auto-backup.xml"), policyXml);
                    // Moving between plaintext and encrypted settings must force one local
                    // rewrite even if the data generation did not change since the last sync.
                    global::PatentRuntime.ProgramCore.PatentAutomaticBackup.MarkChanged(directory);
                }
                catch {
                    // Rolls back only a credential written in this call: an old value is restored,
                    // and the store is cleared if there was none before.
                    if (changedCredential) { if (old == null) store.Clear(); else store.Save(old); }
                    // Rethrows the original exception after the rollback.
                    throw;
                }
                finally { if (old != null) { old.Account = ""; old.Password = ""; } }
            }
        }

        /// <summary>
        /// Always encrypts with the stored fixed password and never looks at the plaintext policy.
        /// The finally block blanks the credential copy whether or not encryption succeeds.
        /// </summary>
        public static byte[] EncodeFixed(string directory, global::PatentRuntime.ProgramCore.PatentBackupDocument data) {
            global::PatentRuntime.ProgramCore.OfficialLoginCredential credential = new global::PatentRuntime.ProgramCore.OfficialLoginCredentialStore(directory, "legacy", true).Read();
            if (credential == null) throw new global::System.IO.InvalidDataException("尚未设置固定备份密码，请先在“备份密码”中保存，或选择本次输入密码／不加密。");
            try { return global::PatentRuntime.ProgramCore.PatentBackup.Encrypt(data, credential.Password); }
            finally { credential.Password = ""; credential.Account = ""; }
        }

        /// <summary>
        /// Reads the saved policy on every call, so a new Save takes effect on the next backup.
        /// </summary>
        public static byte[] EncodeConfigured(string directory, global::PatentRuntime.ProgramCore.PatentBackupDocument data) {
            global::PatentRuntime.ProgramCore.PatentAutoBackupPolicy policy = global::PatentRuntime.ProgramCore.PatentAutomaticBackup.Policy(directory);
            if (!policy.Unencrypted) return EncodeFixed(directory, data);
            return global::PatentRuntime.ProgramCore.PatentBackup.EncodePlaintext(data, policy.UnencryptedRiskAccepted);
        }

        /// <summary>
        /// Tries in order: plaintext detected from the bytes, then the password passed in, then the
        /// stored fixed password. A non-empty password passed in is used even when a fixed one is
        /// stored.
        /// </summary>
        public static global::PatentRuntime.ProgramCore.PatentBackupDocument Decode(string directory, byte[] bytes, string password) {
            if (global::PatentRuntime.ProgramCore.PatentBackup.IsPlaintext(bytes)) return global::PatentRuntime.ProgramCore.PatentBackup.ReadBackup(bytes, "");
            if (!global::System.String.IsNullOrEmpty(password)) return global::PatentRuntime.ProgramCore.PatentBackup.ReadBackup(bytes, password);
            global::PatentRuntime.ProgramCore.OfficialLoginCredential credential = new global::PatentRuntime.ProgramCore.OfficialLoginCredentialStore(directory, "legacy", true).Read();
            if (credential == null) throw new global::System.IO.InvalidDataException("此备份已加密，请输入创建它时使用的密码。");
            try { return global::PatentRuntime.ProgramCore.PatentBackup.ReadBackup(bytes, credential.Password); }
            finally { credential.Password = ""; credential.Account = ""; }
        }
    }
    
      public sealed class PatentLocalBrowserBinding {
          public string Id;
          public string AccountDirectory;
      }
      public sealed class PatentBrowserOriginAccount {
          public string Id;
          public string Identity;
          public string AccountDirectory;
      }

      public sealed class PatentBrowserOrigin {
          public string Computer;
          public string SourceDirectory;
          public List<PatentBrowserOriginAccount> Accounts = new List<PatentBrowserOriginAccount>();
      }
      public sealed class PatentBrowserRestoreDecision {
          public string Id;
          public bool Managed;
          public bool Reuse;
          public string AccountDirectory;
      }
      public sealed class PatentBrowserRestorePlan {
          public List<PatentBrowserRestoreDecision> Accounts = new List<PatentBrowserRestoreDecision>();
          /// <summary>
          /// Hashes the serialized decision list, so any change to a decision's fields or to the
          /// order of the list changes the fingerprint.
          /// </summary>
          public string Fingerprint { get { return PatentBackup.Hash(PatentBackup.Serialize(Accounts)); } }
          public string Summary { get {
                  if (Accounts.Count == 0) return "保留当前浏览器环境。";
                  // Reuse takes priority over Managed. For example, decisions {Reuse}, {Managed}
                  // and {neither} count as 1 reused, 1 created and 1 unavailable, which gives
                  // three lines.
                  int reused = Accounts.Count(a => a.Reuse), created = Accounts.Count(a => !a.Reuse && a.Managed), unavailable = Accounts.Count(a => !a.Reuse && !a.Managed);
                  List<string> lines = new List<string>();
                  if (reused > 0) lines.Add(reused.ToString() + " 个账号复用本机原浏览器环境，无需重新配置扩展。");
                  if (created > 0) lines.Add(created.ToString() + " 个账号的原专用环境不可用，将新建环境并进行首次配置。");
                  if (unavailable > 0) lines.Add(unavailable.ToString() + " 个手动环境无法在本机匹配，恢复后需要重新选择。");
                  return String.Join("\n", lines.ToArray()); } }
      }
      public static partial class PatentBackupBrowsers {
          /// <summary>
          /// Missing environment and profile values, and a null login, become empty strings before
          /// hashing. The account name is trimmed, so surrounding spaces do not change the
          /// identity.
          /// </summary>
          static String Identity(global::PatentRuntime.ProgramCore.OfficialAccountProfile profile, global::PatentRuntime.ProgramCore.OfficialLoginCredential login) {
              return PatentBackup.Hash(PatentBackup.Serialize(new[] { profile.Id, profile.ManagedBrowser.ToString(), profile.Environment ?? "", profile.EdgeEnvironment ?? "", profile.ChromeProfileDirectory ?? "", profile.EdgeProfileDirectory ?? "", login == null ? "" : login.AccountType, login == null ? "" : login.Account.Trim() }));
          }
          /// <summary>
          /// Returns the login of the first credential with a matching Id, or null if there is
          /// none.
          /// </summary>
          static OfficialLoginCredential Login(PatentBackupDocument data, String id) {
              var match = data.Credentials.FirstOrDefault(c => c.Id == id);
              return match == null ? null : match.Login;
          }
          /// <summary>
          /// Accepts only non-blank rooted paths under 1024 characters. Paths starting with \\ and
          /// paths containing NUL, CR or LF are rejected.
          /// </summary>
          static Boolean LocalPath(String path) { return !String.IsNullOrWhiteSpace(path) && path.Length < 1024 && Path.IsPathRooted(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && path.IndexOfAny(new[] { '\0', '\r', '\n' }) < 0; }
          static bool ExistingDirectory(string directory) {
              if (!LocalPath(directory) || !Directory.Exists(directory)) return false;
              DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(directory));
              // Walks from the full path up to the drive root and rejects the directory if it or
              // any parent is a reparse point.
              while (current != null) { if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false; current = current.Parent; }
              return true;
          }
          /// <summary>
          /// A managed profile counts as usable only if root/browser passes the same checks and
          /// holds both "Local State" and Default\Preferences.
          /// </summary>
          static bool UsableManaged(string root, string browser) {
              if (!ExistingDirectory(root)) return false; string browserDirectory = Path.Combine(root, browser); return ExistingDirectory(browserDirectory) && File.Exists(Path.Combine(browserDirectory, "Local State")) && File.Exists(Path.Combine(browserDirectory, "Default", "Preferences"));
          }
      }
  }
}
