/*
 * Packs the tool's ledger, query state, auto-backup policy, saved logins and browser record into
 * one validated document, then writes it as a password-encrypted file or as a plain file that
 * carries a hash. Restores run under three exclusive lock files and the data guard. Before any
 * write, a restore saves a user-bound snapshot of every data file and login. If a step fails, that
 * snapshot rolls the folder back, and an in-flight marker lets the next start finish the rollback
 * after a crash. The same snapshot can also undo a completed restore, and old GUID-named data
 * folders can be found for migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        #region Backup and version migration
        public static partial class PatentBackup
        {
            /// <summary>
            /// Keeps a most-recent-first list of exported backup paths for ListLocalFiles. Only
            /// files ending in .pfbackup are recorded, and the list is rewritten under the data
            /// guard so two exports cannot interleave.
            /// </summary>
            public static void RememberLocalExport(string directory, string file)
            {
                if (!string.Equals(Path.GetExtension(file), ".pfbackup", StringComparison.OrdinalIgnoreCase)) return;
                using (BackupDataGuard.Enter(directory))
                {
                    // The new path goes first, and Distinct keeps the first copy of each path. So
                    // re-exporting an existing path moves it to the front: with [A, B] stored,
                    // exporting B gives [B, A]. The Take cap then drops the oldest entries.
                    List<string> paths = new[] { Path.GetFullPath(file) }.Concat(ReadLocalExportList(directory))
                        .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRememberedExports).ToList();
                    WriteAtomic(Path.Combine(directory, LocalExportListFile), Serialize(paths));
                }
            }
            /// <summary>
            /// Gathers the automatic backups in the local backup folder and the remembered export
            /// paths into one list. The list is newest first, and files with the same modified time
            /// are ordered by path.
            /// </summary>
            public static List<PatentLocalBackupFile> ListLocalFiles(string directory)
            {
                string local = PatentAutomaticBackup.LocalBackupDirectory(directory);
                IEnumerable<string> automatic = Directory.Exists(local) ? Directory.EnumerateFiles(local, "*.pfbackup") : Enumerable.Empty<string>();
                List<string> exported;
                // A missing, locked or unreadable export list is treated as empty, so the
                // automatic backups still appear.
                try { exported = ReadLocalExportList(directory); } catch (IOException) { exported = new List<string>(); } catch (UnauthorizedAccessException) { exported = new List<string>(); } catch (InvalidOperationException) { exported = new List<string>(); } catch (InvalidDataException) { exported = new List<string>(); }
                // Remembered paths may point at files that were since deleted or renamed, so only
                // existing .pfbackup files survive. GroupBy on the full path, ignoring case,
                // removes a file listed both as automatic and as exported.
                return automatic.Concat(exported.Take(MaxRememberedExports)).Where(File.Exists).Select(path => new FileInfo(path))
                    .Where(file => string.Equals(file.Extension, ".pfbackup", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase).Select(group => new PatentLocalBackupFile(group.First()))
                    .OrderByDescending(file => file.ModifiedUtc).ThenBy(file => file.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
            }

            /// <summary>
            /// Checks every document before it is written or applied: the product name, version 1
            /// and non-null ledger, query and credential parts. It also checks the auto-backup
            /// interval, the browser record size, the ledger and query rules, and that each saved
            /// login is well formed and tied to a known account.
            /// </summary>
            public static void Validate(PatentBackupDocument data)
            {
                if (data == null || data.Product != "Stan.PatentFeeMonitor" || data.Version != 1 || data.Ledger == null || data.Query == null || data.Credentials == null)
                    throw new InvalidDataException("不是受支持的专利年费配置备份。");
                // A null policy is allowed, since Restore replaces it with a default. A present
                // policy must give an interval from 1 to 365 days.
                if (data.AutomaticBackup != null && (data.AutomaticBackup.Days < 1 || data.AutomaticBackup.Days > 365))
                    throw new InvalidDataException("自动备份间隔无效。");
                if (data.LocalBrowserProof != null && data.LocalBrowserProof.Length > 64 * 1024) throw new InvalidDataException("本机浏览器记录超出限制。");
                PatentStore.ValidateBackup(data.Ledger);
                OfficialQueryStateStore.ValidateBackup(data.Query);
                if (data.Query.Job != null) throw new InvalidDataException("备份包含运行中任务，不能导入。");
                // At most 20 credentials are allowed, each with a valid Id and none repeated.
                // Repeats are caught by comparing the distinct Id count with the list count.
                if (data.Query.Accounts == null || data.Credentials.Count > 20 || data.Credentials.Any(c => c == null || !OfficialAccountProfile.ValidId(c.Id)) ||
                    data.Credentials.Select(c => c.Id).Distinct().Count() != data.Credentials.Count) throw new InvalidDataException("备份账号记录无效。");
                foreach (PatentBackupCredential item in data.Credentials)
                {
                    // Every credential must name an account in the same document, so a restore
                    // cannot create a login for an account that has no profile.
                    if (!data.Query.Accounts.Any(a => a.Id == item.Id)) throw new InvalidDataException("登录配置与账号不匹配。");
                    var login = item.Login;
                    // A null login means the account had none saved. Otherwise the account text
                    // must be non-blank, at most 450 characters and free of line breaks and NUL.
                    // The password must be non-empty, at most 1280 characters and free of NUL.
                    if (login != null && (!OfficialLoginCredentialStore.ValidType(login.AccountType) ||
                        string.IsNullOrWhiteSpace(login.Account) || login.Account.Length > 450 || login.Account.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 ||
                        string.IsNullOrEmpty(login.Password) || login.Password.Length > 1280 || login.Password.Contains("\0")))
                        throw new InvalidDataException("备份登录配置无效。");
                }
            }
            /// <summary>
            /// Builds a backup document from the live folder under the data guard, so a concurrent
            /// writer cannot mix old and new files into one snapshot.
            /// </summary>
            public static PatentBackupDocument Capture(string directory)
            {
                using (BackupDataGuard.Enter(directory))
                {
                    var document = new PatentBackupDocument { CreatedUtc = DateTime.UtcNow, Ledger = new PatentStore(directory).Load(), Query = new OfficialQueryStateStore(directory).Load() };
                    document.AutomaticBackup = PatentAutomaticBackup.Policy(directory);
                    document.Query.Accounts = OfficialAccountProfile.List(document.Query);
                    // The running job, request timestamps, rate-limit data and per-account
                    // cooldowns belong to this session only. They are cleared so that a restored
                    // copy does not inherit them, and Validate would reject a document that still
                    // had a job.
                    document.Query.Job = null;
                    document.Query.LastRequestFinishedAtUtc = null;
                    document.Query.RateLimitUntilUtc = null;
                    document.Query.RateLimitReason = "";
                    // If anything fails after credentials start being read, the passwords already
                    // copied into the document are cleared before the exception goes on. The
                    // browser record is captured only after Validate passes.
                    try
                    {
                        foreach (OfficialAccountProfile profile in document.Query.Accounts)
                        {
                            profile.CooldownUntilUtc = null;
                            document.Credentials.Add(new PatentBackupCredential { Id = profile.Id, Login = new OfficialLoginCredentialStore(directory, profile.Id, false).Read() });
                        }
                        Validate(document);
                        document.LocalBrowserProof = PatentBackupBrowsers.CaptureOrigin(directory, document);
                        return document;
                    }
                    catch { document.ClearSecrets(); throw; }
                }
            }

            private static byte[] Random(int length) { byte[] data = new byte[length]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data); return data; }
            private static void Clear(byte[] value) { if (value != null) Array.Clear(value, 0, value.Length); }
            public static bool IsPlaintext(byte[] file)
            {
                // A plain backup starts with the nine ASCII bytes "SPFP0001\n". Any other content
                // is handed to Decrypt.
                return file != null && file.Length >= 9 && Encoding.ASCII.GetString(file, 0, 9) == "SPFP0001\n";
            }
            /// <summary>
            /// Writes an unencrypted backup, but only when the caller passes confirmation that the
            /// risk was accepted. The serialized XML is zeroed once it has been copied into the
            /// output.
            /// </summary>
            public static byte[] EncodePlaintext(PatentBackupDocument data, bool riskAccepted)
            {
                if (!riskAccepted) throw new InvalidOperationException("未确认不加密备份的风险，未创建备份。");
                Validate(data); byte[] xml = Serialize(data);
                try {
                    // The layout is the nine-byte header, then the hash text of the XML, a
                    // newline, and the XML itself. ReadBackup relies on that hash text being 64
                    // characters.
                    byte[] header = Encoding.ASCII.GetBytes("SPFP0001\n" + Hash(xml) + "\n"); if (header.Length + xml.Length > MaxBytes) throw new InvalidDataException("备份超过 64 MB。");
                    byte[] output = new byte[header.Length + xml.Length]; Buffer.BlockCopy(header, 0, output, 0, header.Length); Buffer.BlockCopy(xml, 0, output, header.Length, xml.Length); return output;
                } finally { Clear(xml); }
            }
            /// <summary>
            /// Opens a backup of either kind. Plain files are checked against their stored hash and
            /// marked UnencryptedFile, so callers can tell them apart from encrypted ones.
            /// </summary>
            public static PatentBackupDocument ReadBackup(byte[] file, string password)
            {
                if (!IsPlaintext(file)) return Decrypt(file, password);
                // The hash sits at bytes 9 to 72, byte 73 must be a newline (10), and the XML
                // starts at 74. A 75-byte minimum therefore requires at least one byte of content.
                if (file.Length < 75 || file.Length > MaxBytes || file[73] != 10) throw new InvalidDataException("未加密备份格式不正确或已截断。");
                byte[] xml = new byte[file.Length - 74]; Buffer.BlockCopy(file, 74, xml, 0, xml.Length);
                PatentBackupDocument data = null;
                try {
                    if (Hash(xml) != Encoding.ASCII.GetString(file, 9, 64)) throw new InvalidDataException("未加密备份内容校验失败，未恢复数据。");
                    data = Deserialize<PatentBackupDocument>(xml); Validate(data); data.UnencryptedFile = true; return data;
                } catch { if (data != null) data.ClearSecrets(); throw; } finally { Clear(xml); }
            }
            /// <summary>
            /// Encrypts a validated document: XML, then gzip, then AES with a key derived from the
            /// password, then an HMAC tag over the whole file. Passwords must be 10 to 1024
            /// characters. The intermediate buffers and derived keys are zeroed in the finally
            /// block.
            /// </summary>
            public static byte[] Encrypt(PatentBackupDocument data, string password)
            {
                if (string.IsNullOrEmpty(password) || password.Length < 10 || password.Length > 1024) throw new InvalidDataException("请使用 10–1024 个字符的独立备份密码。");
                Validate(data); byte[] xml = null, compressed = null, derived = null;
                try {
                    xml = Serialize(data);
                    using (MemoryStream output = new MemoryStream())
                    {
                        // The GZipStream is disposed before ToArray so its final block is flushed
                        // into the MemoryStream. leaveOpen keeps the MemoryStream usable after
                        // that.
                        using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true)) gzip.Write(xml, 0, xml.Length);
                        compressed = output.ToArray();
                    }
                    // A fresh salt and IV are drawn for every backup, so encrypting the same data
                    // twice with the same password gives different files.
                    byte[] salt = Random(32), iv = Random(16);
                    using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) derived = key.GetBytes(64);
                    byte[] encrypted;
                    using (Aes aes = Aes.Create())
                    {
                        // The 64 derived bytes are split in two: the first 32 are the AES key and
                        // the last 32 the HMAC key.
                        aes.Key = derived.Take(32).ToArray(); aes.IV = iv;
                        using (ICryptoTransform encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(compressed, 0, compressed.Length);
                    }
                    using (MemoryStream output = new MemoryStream())
                    {
                        // The layout is Magic (8 bytes), salt (32), IV (16), ciphertext, then a
                        // 32-byte tag. The tag covers every byte before it, so any change to the
                        // header, salt or IV is also detected.
                        output.Write(Magic, 0, Magic.Length); output.Write(salt, 0, salt.Length); output.Write(iv, 0, iv.Length); output.Write(encrypted, 0, encrypted.Length);
                        byte[] input = output.ToArray();
                        using (HMACSHA256 hmac = new HMACSHA256(derived.Skip(32).ToArray())) { byte[] tag = hmac.ComputeHash(input); output.Write(tag, 0, tag.Length); }
                        if (output.Length > MaxBytes) throw new InvalidDataException("加密备份超过 64 MB。");
                        return output.ToArray();
                    }
                }
                finally { Clear(xml); Clear(compressed); Clear(derived); }
            }
            /// <summary>
            /// Reverses Encrypt. The tag is verified before any decryption, so a wrong password and
            /// a tampered file give the same error and no plaintext is produced.
            /// </summary>
            public static PatentBackupDocument Decrypt(byte[] file, string password)
            {
                // Header plus tag take 8+32+16+32 = 88 bytes. The remaining ciphertext must be a
                // whole number of 16-byte AES blocks, and 104 = 88+16 is one block, the smallest
                // possible file.
                if (file == null || file.Length < 104 || file.Length > MaxBytes || (!file.Take(8).SequenceEqual(Magic)) || (file.Length - 88) % 16 != 0) throw new InvalidDataException("备份格式不正确或文件已截断。");
                if (string.IsNullOrEmpty(password) || password.Length > 1024) throw new InvalidDataException("请输入备份密码。");
                byte[] derived = null, plain = null, xml = null; PatentBackupDocument data = null;
                try
                {
                    using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, file.Skip(8).Take(32).ToArray(), Iterations, HashAlgorithmName.SHA256)) derived = key.GetBytes(64);
                    byte[] expected;
                    using (HMACSHA256 hmac = new HMACSHA256(derived.Skip(32).ToArray())) expected = hmac.ComputeHash(file, 0, file.Length - 32);
                    // All 32 tag bytes are combined with OR of XOR, so the loop runs the same
                    // length wherever the first mismatch occurs.
                    int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ file[file.Length - 32 + i];
                    if (diff != 0) throw new InvalidDataException("备份密码不正确，或文件内容已被修改；未恢复任何数据。");
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = derived.Take(32).ToArray(); aes.IV = file.Skip(40).Take(16).ToArray();
                        // The ciphertext runs from offset 56 and is file.Length - 88 bytes long,
                        // ending just before the tag.
                        using (ICryptoTransform decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(file, 56, file.Length - 88);
                    }
                    using (MemoryStream input = new MemoryStream(plain))
                    using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress)) xml = ReadBounded(gzip);
                    data = Deserialize<PatentBackupDocument>(xml);
                    Validate(data);
                    return data;
                }
                catch { if (data != null) data.ClearSecrets(); throw; }
                finally { Clear(derived); Clear(plain); Clear(xml); }
            }
            /// <summary>
            /// The journal holds plaintext logins, so it is stored encrypted with Windows DPAPI for
            /// the current user, with Magic as extra entropy. Only the same Windows user can read
            /// it back, and the serialized bytes are zeroed afterward.
            /// </summary>
            private static byte[] Protect(PatentRestoreJournal journal)
            {
                byte[] data = Serialize(journal);
                try { return ProtectedData.Protect(data, Magic, DataProtectionScope.CurrentUser); } finally { Clear(data); }
            }
            private static PatentRestoreJournal Unprotect(byte[] bytes)
            {
                byte[] data = ProtectedData.Unprotect(bytes, Magic, DataProtectionScope.CurrentUser);
                try { return Deserialize<PatentRestoreJournal>(data); } finally { Clear(data); }
            }
            /// <summary>
            /// Wipes the snapshot held in memory: file bytes are zeroed and login account and
            /// password strings are blanked.
            /// </summary>
            private static void ClearJournal(PatentRestoreJournal journal)
            {
                foreach (PatentBackupFile file in journal.Files) Clear(file.Data);
                foreach (PatentBackupCredential credential in journal.Credentials) if (credential.Login != null) { credential.Login.Password = ""; credential.Login.Account = ""; }
            }
            /// <summary>
            /// Writes a journal snapshot back to the folder. The journal must pass a structure
            /// check first, so a damaged journal is refused rather than half-applied.
            /// </summary>
            private static void Rollback(string directory, PatentRestoreJournal journal)
            {
                // The journal must hold between 7 and DataFiles.Length entries, all with known and
                // distinct names, and it must include each of the first seven DataFiles names.
                if (journal.Files == null || journal.Files.Count < 7 || journal.Files.Count > DataFiles.Length ||
                    journal.Files.Any(f => f == null || !DataFiles.Contains(f.Name)) || journal.Files.Select(f => f.Name).Distinct().Count() != journal.Files.Count ||
                    DataFiles.Take(7).Any(name => !journal.Files.Any(f => f.Name == name)))
                    throw new InvalidDataException("恢复保护记录损坏，已停止读取配置。");
                // Logins are put back before the data files. An Id recorded with a null login had
                // none saved, so its store is cleared.
                foreach (PatentBackupCredential item in journal.Credentials)
                {
                    OfficialLoginCredentialStore store = new OfficialLoginCredentialStore(directory, item.Id, false);
                    if (item.Login == null) store.Clear(); else store.Save(item.Login);
                }
                foreach (string name in DataFiles)
                {
                    PatentBackupFile file = journal.Files.FirstOrDefault(x => x.Name == name);
                    string path = Path.Combine(directory, name);
                    // A null Data entry records a file that did not exist at snapshot time, so any
                    // copy created since is deleted. Every DataFiles name is visited, including
                    // names absent from the journal.
                    if (file == null || file.Data == null) { if (File.Exists(path)) File.Delete(path); }
                    else WriteAtomic(path, file.Data);
                }
            }
            /// <summary>
            /// Runs when an in-flight journal file still exists, meaning a restore was interrupted.
            /// It rolls back and then deletes the marker.
            /// </summary>
            internal static void RecoverInterrupted(string directory)
            {
                string journalPath = Path.Combine(directory, JournalName);
                if (!File.Exists(journalPath)) return;
                PatentRestoreJournal journal = null;
                // Any failure, including a journal this user cannot decrypt, is wrapped in an
                // IOException. The marker is not deleted, so the rollback is tried again on the
                // next call.
                try { journal = Unprotect(ReadBounded(journalPath)); Rollback(directory, journal); File.Delete(journalPath); }
                catch (Exception ex) { throw new IOException("上次恢复未完成，自动回退未能结束；原保护副本仍在，暂时停止读写配置。", ex); }
                finally { if (journal != null) ClearJournal(journal); }
            }
            /// <summary>
            /// Replaces the folder's data with a backup document. Automation is switched off in the
            /// restored copy. If any step fails, everything rolls back to the snapshot taken before
            /// the first write.
            /// </summary>
            public static void Restore(string directory, PatentBackupDocument data, bool localSource, string expectedBrowserPlan = null)
            {
                Validate(data);
                Directory.CreateDirectory(directory);
                // The three lock files are opened with FileShare.None. While they are held, any
                // other process that tries to open them fails, and the data guard is taken last.
                using (new FileStream(Path.Combine(directory, "auto-backup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(Path.Combine(directory, "automatic-scan.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(Path.Combine(directory, "official-query-worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (BackupDataGuard.Enter(directory))
                {
                // The current query state is read only to list existing accounts, so their logins
                // can be snapshotted and cleared. An invalid state file is treated as having no
                // accounts.
                OfficialQueryState current; try { current = new OfficialQueryStateStore(directory).Load(); } catch (InvalidDataException) { current = new OfficialQueryState(); }
                PatentBrowserRestorePlan browserPlan = PatentBackupBrowsers.Plan(directory, data);
                // A caller that showed the user a browser plan passes its fingerprint. If local
                // browser settings changed since then, the restore stops before writing anything.
                if (expectedBrowserPlan != null && expectedBrowserPlan != browserPlan.Fingerprint)
                    throw new InvalidOperationException("本机浏览器配置已变化，请重新读取备份后确认。");
                PatentRestoreJournal journal = new PatentRestoreJournal();
                string journalPath = Path.Combine(directory, JournalName);
                try
                {
                    // Every data file is snapshotted, with missing ones recorded as null. Logins
                    // are snapshotted for both current and incoming account Ids, so accounts that
                    // the restore removes are also covered.
                    foreach (string name in DataFiles) { string path = Path.Combine(directory, name); journal.Files.Add(new PatentBackupFile { Name = name, Data = File.Exists(path) ? ReadBounded(path) : null }); }
                    foreach (string id in OfficialAccountProfile.List(current).Select(profile => profile.Id).Concat(data.Query.Accounts.Select(profile => profile.Id)).Distinct())
                        journal.Credentials.Add(new PatentBackupCredential { Id = id, Login = new OfficialLoginCredentialStore(directory, id, false).Read() });
                    var protectedJournal = Protect(journal);
                    // The same protected bytes are written twice. before-restore.dpapi persists
                    // for RestorePrevious, while the journal file marks the restore as in progress
                    // for RecoverInterrupted.
                    WriteAtomic(Path.Combine(directory, "before-restore.dpapi"), protectedJournal);
                    WriteAtomic(journalPath, protectedJournal);
                    // If applying fails, the snapshot is rolled back and the marker deleted before
                    // the error goes on. If the rollback itself throws, the marker stays for
                    // RecoverInterrupted.
                    try
                    {
                        // A LedgerOnly restore writes only the ledger. Logins, the auto-backup
                        // policy, browser settings and query state are left as they are.
                        if (!data.LedgerOnly)
                        {
                            foreach (PatentBackupCredential item in journal.Credentials)
                            {
                                PatentBackupCredential desired = data.Credentials.FirstOrDefault(x => x.Id == item.Id);
                                OfficialLoginCredentialStore store = new OfficialLoginCredentialStore(directory, item.Id, false);
                                // Accounts with no login in the backup, including existing
                                // accounts missing from it, have their saved login cleared.
                                if (desired == null || desired.Login == null) store.Clear();
                                else store.Save(desired.Login);
                            }
                        }
                        // The restored copy starts with auto-start, automatic checks and automatic
                        // backup turned off, and with the unencrypted-risk consent reset. Nothing
                        // runs until the user re-enables it.
                        data.Query.Settings.AutoStartOnOpen = false;
                        if (data.Ledger.Settings.Automatic != null) data.Ledger.Settings.Automatic.Enabled = false;
                        data.Ledger.LastAutoCheckAtUtc = null;
                        if (!data.LedgerOnly)
                        {
                            if (data.AutomaticBackup == null) data.AutomaticBackup = new PatentAutoBackupPolicy();
                            data.AutomaticBackup.Enabled = false;
                            data.AutomaticBackup.UnencryptedRiskAccepted = false;
                            WriteAtomic(Path.Combine(directory, "auto-backup.xml"), Serialize(data.AutomaticBackup));
                            WriteAtomic(Path.Combine(directory, "auto-backup-state.xml"), Serialize(new PatentAutoBackupState()));
                            PatentBackupBrowsers.Apply(directory, data, browserPlan);
                        }
                        new PatentStore(directory).ReplaceBackup(data.Ledger);
                        if (!data.LedgerOnly) new OfficialQueryStateStore(directory).ReplaceBackup(data.Query);
                        // The marker is deleted only after every write has succeeded. This is what
                        // marks the restore as complete.
                        File.Delete(journalPath);
                    }
                    catch { Rollback(directory, journal); File.Delete(journalPath); throw; }
                }
                finally { ClearJournal(journal); }
                }
            }
            /// <summary>
            /// Undoes the last restore by applying the before-restore.dpapi snapshot, under the
            /// same locks as Restore.
            /// </summary>
            public static void RestorePrevious(string directory)
            {
                using (new FileStream(Path.Combine(directory, "auto-backup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(Path.Combine(directory, "automatic-scan.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(Path.Combine(directory, "official-query-worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (BackupDataGuard.Enter(directory))
                {
                byte[] bytes = ReadBounded(Path.Combine(directory, "before-restore.dpapi"));
                PatentRestoreJournal journal = Unprotect(bytes);
                try
                {
                    // The snapshot is written as the in-flight marker before rolling back. If this
                    // process stops midway, RecoverInterrupted finishes the same rollback later.
                    WriteAtomic(Path.Combine(directory, JournalName), bytes);
                    Rollback(directory, journal);
                    File.Delete(Path.Combine(directory, JournalName));
                }
                finally { ClearJournal(journal); }
                }
            }
            /// <summary>
            /// Looks for data folders from older installations under two fixed folders in local
            /// application data. A folder qualifies when it has a valid ledger with patents or a
            /// saved query state.
            /// </summary>
            public static List<string> FindOldDirectories(string current)
            {
                List<string> result = new List<string>();
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string[] roots = { Path.Combine(local, "Quicker", "action-data"), Path.Combine(local, "Quicker", "专利年费监控") };
                foreach (string parent in roots)
                {
                    // Parent folders that are reparse points are skipped, so links and junctions
                    // are not followed out of these roots.
                    if (!Directory.Exists(parent) || (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) continue;
                    // At most 1000 subfolders are examined per parent.
                    foreach (string directory in Directory.EnumerateDirectories(parent).Take(1000))
                    {
                        Guid ignored;
                        // Only subfolders named as a GUID are considered, and the current data
                        // folder is excluded by comparing full paths without regard to case.
                        if (!Guid.TryParse(Path.GetFileName(directory), out ignored) || string.Equals(Path.GetFullPath(directory), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            string ledgerPath = Path.Combine(directory, "patents.xml");
                            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || !File.Exists(ledgerPath) || (File.GetAttributes(ledgerPath) & FileAttributes.ReparsePoint) != 0) continue;
                            // The ledger must deserialize and pass the same validation as a backup
                            // ledger. Folders that fail with one of the four caught exception
                            // types are skipped and the search goes on.
                            PatentLedger ledger = Deserialize<PatentLedger>(ReadBounded(ledgerPath)); PatentStore.ValidateBackup(ledger);
                            // An empty ledger still counts when a query-state file is present,
                            // since that folder may hold accounts worth migrating.
                            if (ledger.Patents.Count > 0 || File.Exists(Path.Combine(directory, "official-query-state.xml"))) result.Add(directory);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (InvalidOperationException) { }
                        catch (InvalidDataException) { }
                    }
                }
                // Distinct with case-insensitive comparison keeps paths unique in the returned
                // list.
                return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        #endregion
    }
}
