/*
 * Runs each key store job of the processor against a key store file in a fresh temporary folder
 * per test. It checks the outcome on the form and by reopening the store from disk. A single
 * static background STA thread takes queued actions, and OnUiThread blocks the test thread until
 * its action has run there. The constructor builds the form and key manager on that thread, each
 * test wraps its whole body in OnUiThread, and Dispose tears both down. Inside a test, Answer runs
 * one job while a WinForms timer feeds scripted replies to the dialogs it opens, and CreateKey
 * seeds a key through that same path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using pfPgpKeyStoreManager;
using PFPgpEncryptionObjects;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// pfPgpKeyStoreManager's jobs through PFAppProcessor with a MainForm, on a real key store; run under xvfb-run.
    /// The test host reads no App.config of the program, so StaticKeysSection.Settings is given the section's
    /// defaults here. The message boxes and file dialogs a job opens are answered by a timer. All of it runs on one
    /// UI thread, as in the program, since Mono's dialogs do not move between threads.
    /// </summary>
    [Collection("WinForms")]
    public class KeyStoreManagerTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so tests never share key store files; Dispose deletes
        /// it with everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ksm_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so every test instance shares one UI thread, started the first time the class is
        /// used.
        /// </summary>
        private static readonly BlockingCollection<Action> _uiQueue = StartUiThread();
        private MainForm _frm;
        private readonly PFAppProcessor _proc = new PFAppProcessor();
        /// <summary>
        /// Grows with every dialog seen across all Answer calls of one test, and is printed in
        /// Answer's failure message.
        /// </summary>
        private readonly List<string> _dialogs = new List<string>();

        public KeyStoreManagerTests()
        {
            // Reads the private static field by reflection and fills it only when it is still
            // null, so a value set by an earlier test in the same process is kept.
            FieldInfo settings = typeof(StaticKeysSection).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static);
            if (settings.GetValue(null) == null)
            {
                settings.SetValue(null, new StaticKeysSection());
            }
            Directory.CreateDirectory(_dir);
            // The form is built on the UI thread because its controls belong to the thread that
            // creates them.
            OnUiThread(() =>
            {
                _frm = new MainForm();
                _proc.Form = _frm;
                // The store path and the "storepw" password are reused by the tests to open a
                // second manager on the same file and check what was saved.
                _frm._km = new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw");
                _frm.txtKeyStore.Text = Path.Combine(_dir, "test.keystore");
                // File dialogs start in this test's folder, not in one an earlier test has deleted.
                _frm._saveSelectionsFolder = _dir;
            });
        }

        public void Dispose()
        {
            // The form is disposed on the thread that owns it before the folder is deleted
            // recursively.
            OnUiThread(() => _frm.Dispose());
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The consumer loop runs queued actions one at a time in queue order, and ends only when
        /// the collection is completed, which never happens here.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread ui = new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // WinForms dialogs need a single-threaded apartment, and it has to be set before
            // Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return queue;
        }

        /// <summary>
        /// Blocks until the action has run on the UI thread, then rethrows any exception with its
        /// original stack trace so assertion failures fail the test. Calling this from the UI
        /// thread itself would deadlock, so Answer and CreateKey run directly inside a test's
        /// OnUiThread body.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                _uiQueue.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs the job and answers each dialog it opens with the next step, "Button" or "Button|text|text":
        /// the texts go to a file dialog's name box, else to the dialog's text boxes in tab order; a key list
        /// gets its first row selected.
        /// </summary>
        private void Answer(Action job, params string[] steps)
        {
            // Each dialog takes the next answer from the front, in the order the steps were given.
            Queue<string> answers = new Queue<string>(steps);
            // Forms already open, such as the main form, start in seen so they are never answered;
            // before keeps that starting set unchanged.
            HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            HashSet<Form> before = new HashSet<Form>(seen);
            // Counts 200 ms ticks with no answer given, so 25 ticks make the 5 s limit.
            int idleTicks = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // A dialog answered earlier and now hidden leaves seen, so the same form
                    // instance can be answered again if it is shown again; forms from before stay
                    // in seen.
                    seen.RemoveWhere(f => !f.Visible && !before.Contains(f));
                    // dlg is the newest visible form not yet answered, while stuck is the newest
                    // visible form opened during the job, whether answered or not.
                    Form dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !seen.Contains(f));
                    Form stuck = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !before.Contains(f));
                    // A dialog left open with no answer to give is closed after 5 s, so a broken job fails instead of hanging.
                    if (stuck != null && (dlg == null || answers.Count == 0) && ++idleTicks > 25)
                    {
                        idleTicks = 0;
                        _dialogs.Add("closed unanswered: " + stuck.Text);
                        // The marker stays in the queue, so the final assertion fails and reports
                        // "(closed)" among the unanswered steps.
                        answers.Enqueue("(closed)");
                        stuck.Close();
                    }
                    // When the marker is at the front, no further dialogs are answered.
                    if (dlg == null || answers.Count == 0 || answers.Peek() == "(closed)")
                        return;
                    idleTicks = 0;
                    seen.Add(dlg);
                    List<Control> all = AllControls(dlg).ToList();
                    _dialogs.Add(dlg.GetType().Name + ": " + string.Join(" | ", all.Select(c => c.GetType().Name + "=" + c.Text)));
                    string[] step = answers.Dequeue().Split('|');
                    // Matching the exact ComboBox type leaves out derived combo boxes, and the
                    // topmost plain one is taken as the file name box. When one is found it is the
                    // only target, so a step with two texts would index past the list and throw.
                    ComboBox name = all.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).FirstOrDefault();
                    List<Control> boxes = name != null ? new List<Control> { name } : all.OfType<TextBox>().Where(t => !t.ReadOnly).OrderBy(t => t.TabIndex).Cast<Control>().ToList();
                    for (int i = 1; i < step.Length; i++)
                        boxes[i - 1].Text = step[i];
                    // Every non-empty list gets its first row selected before the button is
                    // clicked.
                    foreach (ListView list in all.OfType<ListView>().Where(l => l.Items.Count > 0))
                        list.Items[0].Selected = true;
                    // Ampersands are stripped so that a mnemonic caption like "&Yes" matches
                    // "Yes"; First throws if no button has that caption.
                    Button button = all.OfType<Button>().First(b => b.Text.Replace("&", "") == step[0]);
                    // Clicked after this tick returns, so a dialog that the click opens gets its own ticks.
                    dlg.BeginInvoke((Action)button.PerformClick);
                };
                timer.Start();
                // The job runs on this UI thread, and the modal loop of each dialog it shows keeps
                // the timer ticking while the job waits.
                job();
                seen.Clear();
            }
            // Every step must have been used; the message lists the leftover steps and the log of
            // dialogs.
            Assert.True(answers.Count == 0, "unanswered: " + string.Join(", ", answers) + "; seen: " + string.Join(Environment.NewLine, _dialogs));
        }

        /// <summary>
        /// Depth-first, each control before its children, through every level of nesting.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c))
                    yield return child;
            }
        }

        /// <summary>
        /// Must be called on the UI thread; it uses the form's current key type, size, expiry and
        /// lists, answers the one dialog with OK, and returns the job's result.
        /// </summary>
        private bool CreateKey(string userId)
        {
            bool created = false;
            _frm.txtUserId.Text = userId;
            _frm.txtPassword.Text = "keypw";
            Answer(() => created = _proc.CreateKeyPair(_frm, _frm._km, _frm.txtUserId.Text, _frm.txtExpirationDate.Text, _frm.cboKeyType,
                _frm.cboKeySize, _frm.txtPassword.Text, _frm.chklistCypher, _frm.chklistHash, _frm.chklistCompression), "OK");
            return created;
        }

        [Fact]
        public void MainWindow_OpensWithItsCaptionAndLists()
        {
            OnUiThread(() =>
            {
                _frm.Show();
                // Processes pending messages so the shown form is settled before its texts and
                // lists are read.
                Application.DoEvents();
                Assert.Equal(StaticKeysSection.Settings.MainFormCaption, _frm.Text);
                // The compression list holds every enum name in order, while every hash and cypher
                // item starts checked.
                Assert.Equal(Enum.GetNames(typeof(CalvoRia.Pgp.CompressionAlgorithm)), _frm.chklistCompression.Items.Cast<string>());
                Assert.Equal(Enum.GetNames(typeof(CalvoRia.Pgp.HashAlgorithm)).Length, _frm.chklistHash.CheckedItems.Count);
                Assert.Equal(Enum.GetNames(typeof(CalvoRia.Pgp.CypherAlgorithm)).Length, _frm.chklistCypher.CheckedItems.Count);
                Assert.Equal("RSA", _frm.cboKeyType.Text);
                Assert.Equal("1024", _frm.cboKeySize.Text);
            });
        }

        [Fact]
        public void CreateKeyPair_RefusesAnEmptyUserId_AndCreatesAKeyFromGoodInput()
        {
            OnUiThread(() =>
            {
                // A user id of only spaces is refused and nothing is stored.
                Assert.False(CreateKey("  "));
                Assert.Empty(_frm._km.Keys);

                // The date uses the current culture's short format, and ten days ahead is expected
                // to come back as ValidDays 10.
                _frm.txtExpirationDate.Text = DateTime.Today.AddDays(10).ToString("d");
                // The unchecked hash must still be unchecked after the job, while the next one
                // stays checked.
                _frm.chklistHash.SetItemChecked(0, false);
                Assert.True(CreateKey("frank@example.com"));
                // A second manager reads the file, so this checks what was saved and not only what
                // is in memory.
                PGPKeyInformation ki = new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw").Keys.Single();
                Assert.Equal("frank@example.com", ki.UserId);
                Assert.Equal(ki.KeyId.ToString(), _frm.txtKeyID.Text);
                Assert.Equal(10, ki.ValidDays);
                Assert.False(_frm.chklistHash.GetItemChecked(0));
                Assert.True(_frm.chklistHash.GetItemChecked(1));
                Assert.Equal("Key created for frank@example.com", _frm.txtResultMessages.Text);
            });
        }

        [Fact]
        public void ExportKey_WritesThePublicKeyToTheChosenFile()
        {
            OnUiThread(() =>
            {
                CreateKey("ivan@example.com");
                // Unchecked means only the public key is written, which the import below confirms
                // with no private ring.
                _frm.chkPrivateKey.Checked = false;
                string file = Path.Combine(_dir, "ivan_public.asc");
                Answer(() => _proc.ExportKey(_frm), "Save|" + file);
                Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", File.ReadAllText(file));
                Assert.False(new PGPKeyManager().ImportKey(file).Single().HasPrivateKeyRing);
            });
        }

        [Fact]
        public void DeleteKey_RemovesTheKeyFromTheStore()
        {
            OnUiThread(() =>
            {
                CreateKey("judy@example.com");
                bool deleted = false;
                // "Yes" confirms the delete and "OK" closes the message that follows.
                Answer(() => deleted = _proc.DeleteKey(_frm, true), "Yes", "OK");
                Assert.True(deleted);
                Assert.Equal(string.Empty, _frm.txtUserId.Text);
                Assert.Empty(new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw").Keys);
            });
        }
    
        [Fact]
        public void NewKeyStore_ThenOpenKeyStore_AsksAgainAfterAWrongPassword()
        {
            OnUiThread(() =>
            {
                string store = Path.Combine(_dir, "new.keystore");
                // The save dialog picks the path, then a password dialog gets "newpw"; no ".temp"
                // file may be left next to the store.
                Answer(() => _proc.NewKeyStore(_frm), "Save|" + store, "OK|newpw");
                Assert.Equal(store, _frm.txtKeyStore.Text);
                Assert.False(File.Exists(store + ".temp"));
                CreateKey("kate@example.com");

                // With the manager cleared, opening must build a new one from the chosen file. The
                // steps are the file, a wrong password, OK on the error, then the right password.
                _frm._km = null;
                bool opened = false;
                Answer(() => opened = _proc.OpenKeyStore(_frm), "Open|" + store, "OK|wrong", "OK", "OK|newpw");
                Assert.True(opened);
                Assert.True(_frm._km.KeyExists("kate@example.com"));
            });
        }

        [Fact]
        public void GetKeys_FillsTheFormFromThePickedKey_AndNewUserIdAddsAKey()
        {
            OnUiThread(() =>
            {
                CreateKey("liam@example.com");
                _frm.InitKeyInformation();
                Answer(() => _proc.GetKeys(_frm), "OK");
                Assert.Equal("liam@example.com", _frm.txtUserId.Text);
                Assert.Equal(_frm._km.Keys.Single().KeyId.ToString(), _frm.txtKeyID.Text);

                using (KeyListForm klf = new KeyListForm(_frm))
                {
                    // The two texts fill the user id and password boxes, and "OK" closes the
                    // message after it.
                    Answer(() => _proc.CreateNewUserId(_frm, klf), "OK|mona@example.com|monapw", "OK");
                    // The key list is loaded again with each key of the store.
                    string[] ids = klf.listviewKeys.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text).OrderBy(x => x).ToArray();
                    Assert.Equal(new[] { "liam@example.com", "mona@example.com" }, ids);
                    ListViewItem liam = klf.listviewKeys.Items.Cast<ListViewItem>().Single(i => i.Text == "liam@example.com");
                    // Columns 1, 2 and 4 of a row are expected to hold the key type, size and
                    // "pub/priv".
                    Assert.Equal(new[] { "RSA", "1024", "pub/priv" }, new[] { liam.SubItems[1].Text, liam.SubItems[2].Text, liam.SubItems[4].Text });
                }
                Assert.True(_frm._km.KeyExists("mona@example.com"));
            });
        }

        [Fact]
        public void ImportKey_AddsTheKeysOfAKeyFile()
        {
            OnUiThread(() =>
            {
                string file = Path.Combine(_dir, "nick.asc");
                PGPKeyManager other = new PGPKeyManager();
                other.CreateKey(1024, "nick@example.com", "RSA", "nickpw", "ZIP", "SHA256", "AES_128");
                // Exported with the flag true, and the imported key is later expected to carry its
                // private ring.
                other.ExportKeyRing(file, "nick@example.com", true);
                // The store already holds a key for the same user id; answering Yes deletes it by its key id.
                CreateKey("nick@example.com");

                Answer(() => _proc.ImportKey(_frm), "Open|" + file, "Yes");
                Assert.Equal("nick@example.com", _frm.txtUserId.Text);
                PGPKeyInformation ki = new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw").Keys.Single();
                // Only one key is left, and it is the imported one rather than the key created
                // above.
                Assert.Equal(other.Keys.Single().KeyId, ki.KeyId);
                Assert.True(ki.HasPrivateKeyRing);
            });
        }

        [Fact]
        public void ChangePrivateKeyPassword_ReplacesTheKeyUnderTheNewPassword()
        {
            OnUiThread(() =>
            {
                CreateKey("olga@example.com");
                string oldKeyId = _frm.txtKeyID.Text;
                _frm.txtPassword.Text = "keypw";
                _frm.txtNewPrivateKeyPassword.Text = "newkeypw";
                // Starts true so that the false checked below can only come from the job.
                bool changed = true;
                // a new key that can't be created (key size out of range) leaves the old key in the store
                _frm.cboKeySize.Text = "512";
                // "Yes" confirms, and three "OK"s close the messages that follow.
                Answer(() => changed = _proc.ChangePrivateKeyPassword(_frm), "Yes", "OK", "OK", "OK");
                Assert.False(changed);
                Assert.Equal(oldKeyId, new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw").Keys.Single().KeyId.ToString());
                _frm.cboKeySize.Text = "1024";
                Answer(() => changed = _proc.ChangePrivateKeyPassword(_frm), "Yes", "OK", "OK", "OK");
                Assert.True(changed);
                PGPKeyInformation ki = new PGPKeyManager(Path.Combine(_dir, "test.keystore"), "storepw").Keys.Single();
                Assert.Equal("olga@example.com", ki.UserId);
                Assert.NotEqual(oldKeyId, ki.KeyId.ToString());
                // After a change, the password box holds the new password.
                Assert.Equal("newkeypw", _frm.txtPassword.Text);
            });
        }

        [Fact]
        public void ShowAppConfigManager_StartsTheSettingsEditor_ThenReloadsTheLoggingSetting()
        {
            // The test host's config file stands for the program's; a tiny editor of the test's own, named by
            // the appConfigManagerpPath setting, stands for pfAppConfigManager and turns the logging setting on.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The script uses sed to turn the logging value from False to True in the config file,
            // whose path is quoted in single quotes.
            string editor = Path.Combine(_dir, "editor.sh");
            File.WriteAllText(editor, "#!/bin/sh\nsed -i 's/\"SaveErrorMessagesToAppLog\" value=\"False\"/\"SaveErrorMessagesToAppLog\" value=\"True\"/' '"
                + config.FilePath + "'\n");
            // The script is made executable, and the call waits for chmod to finish before the job
            // can start it.
            System.Diagnostics.Process.Start("chmod", "+x \"" + editor + "\"").WaitForExit();
            config.AppSettings.Settings.Add("appConfigManagerpPath", editor);
            config.AppSettings.Settings.Add("SaveErrorMessagesToAppLog", "False");
            config.Save();
            try
            {
                OnUiThread(() =>
                {
                    // Loads the logging flag before the editor runs, so it still reads false here.
                    _frm.SetLoggingValues();
                    Assert.False(_frm._appProcessor.SaveErrorMessagesToAppLog);
                    // No steps are given, so any dialog the job leaves open is closed after 5 s
                    // and fails the test.
                    Answer(() => _frm._appProcessor.ShowAppConfigManager());
                    Assert.True(_frm._appProcessor.SaveErrorMessagesToAppLog);
                });
            }
            finally
            {
                // Removes the saved config file so later runs start without the two added
                // settings.
                File.Delete(config.FilePath);
            }
        }
    }
}
