/*
 * Builds a page that loads media files, shows their common tags, lets the user edit the tags and
 * the cover, and queues one copy-only job per file with the changed tags. Take probes paths on a
 * worker thread and then adds the new files on the UI thread. Every change to _files is followed
 * by Fill, which rebuilds the list, refills the fields from the files and resets the cover choice.
 * ShowCover draws whatever _cover holds. Go turns the field values into a per-file Target, queues
 * the jobs and switches to the Convert page.
 */
using Microsoft.Win32;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging;
using Morph.Core; using Morph.Media; using System.IO;

namespace Morph.Ui;

/// <summary>Edit the tags of one file or a batch. Sound and picture are copied untouched; a cover can replace or be added. The originals are not
/// modified: the tagged copies are saved, and the originals go to the Recycle Bin only if the user asked for that.</summary>
public sealed class TagsPage : PageBase, IDropTarget
    {
        public override string Title => "Tags";

        private readonly List<MediaFile> _files = new();
        private readonly StackPanel _list = new();
        private readonly TextBox _title, _artist, _album, _year = Kit.Input(110), _track = Kit.Input(110);
        private readonly CheckBox _number;
        private readonly TextBlock _coverText;
        private readonly TextBlock _hint;
        private readonly System.Windows.Controls.Image _coverImage;

        /// <summary>
        /// Fill resets this to null whenever the list changes, and ShowCover sets it back to null
        /// when the chosen picture cannot be read. Go passes it to each job unchanged as CoverFile.
        /// </summary>
        private string? _cover;                      // null keep; "" remove; path replace
        private readonly Button _go;

        public TagsPage()
        {
            _title  = Kit.Input(0);
            _artist = Kit.Input(0);
            _album  = Kit.Input(0);
            _number = Kit.Check("Number the tracks 1, 2, 3… in the order listed");
            _coverText  = Kit.T("", 12.5, Kit.Dim, wrap: true);
            _hint  = Kit.T("", 12.5, Kit.Dim, wrap: true);
            _coverImage = new System.Windows.Controls.Image { Width = 96, Height = 96, Stretch = System.Windows.Media.Stretch.UniformToFill };
            _go = new Button { Content = "Save tagged copies", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

            // The dialog's result goes straight to Take, so cancelling the dialog yields an empty
            // list and Take does nothing.
            Button add = Kit.Ghost("Add files…"); add.Click += (_, _) => Take(Kit.AskMedia("Add files to tag", true));
            Button clear = Kit.Ghost("Clear"); clear.Click += (_, _) => { _files.Clear(); Fill(); };
            Button pic = Kit.Ghost("Choose a picture…"); pic.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog { Title = "Cover picture", Filter = "Pictures|*.jpg;*.jpeg;*.png|All files (*.*)|*.*" };
                if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) == true) { _cover = dlg.FileName; ShowCover(); }
            };
            Button none = Kit.Ghost("Remove the cover"); none.Click += (_, _) => { _cover = ""; ShowCover(); };
            Button keep = Kit.Ghost("Keep as it is"); keep.Click += (_, _) => { _cover = null; ShowCover(); };
            _go.Click += (_, _) => Go();
            // When numbering is on, the manual track box is disabled because Go ignores it. Fill
            // re-enables the box once one file or none is left.
            _number.Click += (_, _) => _track.IsEnabled = !_number.IsChecked!.Value;

            var preview = new Border { Width = 96, Height = 96, Background = Kit.Panel2, CornerRadius = new CornerRadius(6), Child = _coverImage };

            Content = Kit.Stack(14, Kit.T("Edit the title, artist, album, year, track number and cover of one file or a batch. Sound and picture are "
                    + "copied untouched; only the tags change. The originals are not modified: tagged copies are saved (switch on "
                    + "\"Replace originals\" on the Convert page to have the originals moved to the Recycle Bin afterwards).", 13, Kit.Dim, wrap: true),
                Kit.Card(Kit.Stack(10, Kit.Inline(10, add, clear), _list), 16),
                Kit.Card(Kit.Stack(14, _hint,
                    Kit.Row(Kit.Field("Title", _title), Kit.Field("Artist", _artist), Kit.Field("Album", _album)),
                    Kit.Inline(18, Kit.Field("Year", _year), Kit.Field("Track number", _track), Kit.Field(" ", _number)),
                    Kit.Field("Cover picture", Kit.Inline(14, preview, Kit.Stack(8, _coverText, Kit.Inline(8, pic, none, keep))))), 16), _go);
            // This runs once so the page opens with the empty-list text, the hint and the Save
            // button disabled.
            Fill();
        }

        public void Take(IReadOnlyList<string> paths)
        {
            // Nothing happens when no paths are given or when Licensing.Full is false.
            if (paths.Count == 0 || !Licensing.Full) return;
            // Probing happens off the UI thread. _files and the controls are changed only inside
            // the Dispatcher callback, so the list is never touched from the worker.
            _ = Task.Run(() =>
            {
                Capabilities.Get();
                var read = Kit.Expand(paths).Select(p => Probe.Read(System.IO.Path.GetFullPath(p))).ToList();
                // A probed file is skipped if a file with the same path, ignoring case, is already
                // listed. This means adding the same folder twice does not create duplicates.
                Dispatcher.BeginInvoke(() => { _files.AddRange(read.Where(r => _files.All(f => !f.Path.Equals(r.Path, StringComparison.OrdinalIgnoreCase)))); Fill(); });
            });
        }

        public override void Stage()
        {
            // This only seeds an empty page. It takes at most three Sample entries whose extension
            // is exactly ".mp3", ".flac" or ".m4a", compared case-sensitively.
            if (_files.Count == 0 && Sample.Count > 0)
                Take(Sample.Where(s => Path.GetExtension(s) is ".mp3" or ".flac" or ".m4a").Take(3).ToList());
        }

        private void Fill()
        {
            // Returns a tag only when every file holds the same value. For example, albums "X" and
            // "X" give "X", while "X" and "Y" give "", so the box shows empty for mixed values.
            string Shared(string tag) => _files.Count > 0 && _files.All(l => l.Tag(tag) == _files[0].Tag(tag)) ? _files[0].Tag(tag) : "";

            _list.Children.Clear();
            foreach (var f in _files.ToList())
            {
                // The remove button captures this row's file, then rebuilds the whole page through
                // Fill.
                var remove = Kit.Icon("\uE711", "Remove"); remove.Click += (_, _) => { _files.Remove(f); Fill(); };
                var row = new DockPanel { Margin = new System.Windows.Thickness(0, 3, 0, 0) };
                DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
                row.Children.Add(remove);
                var have = string.Join("  ·  ", new[] { f.Tag("title"), f.Tag("artist"), f.Tag("album") }.Where(x => x.Length > 0));
                // A DRM refusal takes priority over a probe error, which takes priority over the
                // tag summary. For example, a file with title and artist but no album shows "Title
                // · Artist", plus "has a cover" if it has one. Problem rows use Kit.Bad.
                row.Children.Add(Kit.Stack(1, Kit.T(f.Name, 13, bold: true), Kit.T(f.Drm is not null
                    ? Drm.Refusal
                    : f.Error ?? ((have.Length > 0 ? have : "No tags") + (f.Cover is not null ? "  ·  has a cover" : "")), 12, f.Drm is not null || f.Error is not null ? Kit.Bad : Kit.Dim)));
                _list.Children.Add(row);
            }
            if (_files.Count == 0) _list.Children.Add(Kit.T("No files yet. Add music or video files, or drop them on the window.", 12.5, Kit.Faint));

            bool one = _files.Count == 1;
            _title.Text = Shared("title");
            _artist.Text = Shared("artist");
            _album.Text = Shared("album");
            // The year box shows the first four characters of the shared date, so "2019-05-02"
            // shows "2019". A date shorter than four characters is shown whole.
            var date = Shared("date"); _year.Text = date.Length >= 4 ? date[..4] : date;
            // A track number is shown only for a single file, because batch track values differ
            // per file.
            _track.Text = one ? _files[0].Tag("track") : "";
            _title.IsEnabled = _files.Count > 0;
            _number.Visibility = _files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // With one file or none, numbering is hidden, so it is unchecked here. Otherwise Go
            // could still read a stale checked state.
            if (_files.Count <= 1) { _number.IsChecked = false; _track.IsEnabled = true; }
            _hint.Text = _files.Count > 1
                ? $"{_files.Count} files. A field left empty keeps each file's own value; a field you fill in is written to all of them."
                : one ? "Change what you like. Clear a field to remove that tag." : "Add files to edit their tags.";
            // Any change to the list drops an earlier cover choice back to "keep".
            _cover = null;
            ShowCover();
            // A single file with DRM or a probe error disables saving for the whole batch.
            bool blocked = _files.Any(f => f.Drm is not null || f.Error is not null);
            _go.IsEnabled = _files.Count > 0 && !blocked;
        }

        private void ShowCover()
        {
            // The previous preview is cleared first, so the "keep" and "remove" states show no
            // picture.
            _coverImage.Source = null;
            if (_cover is null)
            {
                _coverText.Text = _files.Count == 0 ? "" : _files.Any(f => f.Cover is not null) ? "The files keep the covers they have." : "The files have no cover.";
                return;
            }
            if (_cover.Length == 0) { _coverText.Text = "The cover will be removed."; return; }
            _coverText.Text = Path.GetFileName(_cover);
            // On an unreadable picture, _cover reverts to null, so Go keeps the existing covers
            // rather than writing a bad path.
            try
            {
                var image = new BitmapImage();
                // OnLoad reads the whole file during EndInit. The picture is decoded at 192 pixels
                // wide, twice the 96-pixel preview.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 192;
                image.UriSource = new Uri(_cover); image.EndInit();
                _coverImage.Source = image;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or UnauthorizedAccessException)
            { _coverText.Text = "That picture could not be read."; _cover = null; }
        }

        private void Go()
        {
            if (_files.Count == 0) return;
            // Settings are loaded once and shared by every job queued in this call.
            Settings settings = Session.Data.LoadSettings();
            bool one = _files.Count == 1;
            // This counts 1-based in list order and is used only when numbering is on.
            int number = 0;
            foreach (MediaFile f in _files)
            {
                number++;
                Target t = ToolHelp.KeepFormat(f);
                t.Name = "Tags";
                // Both streams are copied, so only metadata and the cover differ from the source.
                t.Video = "copy"; t.Audio = "copy";
                var tags = new Dictionary<string, string>();

                void Part(string key, TextBox box)
                {
                    string v = box.Text.Trim();
                    // With one file a field is written only when it differs from the file's own
                    // value, so clearing it writes an empty tag that removes it. In a batch only
                    // non-empty fields are written. Either way a year like "2019" against a
                    // stored date "2019-05-02" counts as unchanged so the full date is kept.
                    if ((one ? v != f.Tag(key) : v.Length > 0)
                            && !(key == "date" && f.Tag(key).StartsWith(v, StringComparison.Ordinal) && v.Length >= 4))
                        tags[key] = v;
                }
                // The year box is written under "date". For example, with a stored date
                // "2019-05-02", a year of "2019" writes nothing, while "2020" writes "2020" and
                // replaces the full date.
                Part("title", _title); Part("artist", _artist); Part("album", _album); Part("date", _year);
                // With three files numbered, the tracks become "1/3", "2/3" and "3/3". If
                // numbering is checked with only one file, Part reads the track box instead.
                if (_number.IsChecked!.Value && !one) tags["track"] = $"{number}/{_files.Count}";
                else Part("track", _track);
                t.Tags = tags; t.CoverFile = _cover;
                Job job = Work.Add(f, t, settings);
                job.OwnSettings = true;
                // An output path is set here unless originals are being replaced outside folder
                // mode. In that case the job keeps the output that Work.Add chose.
                if (!settings.ReplaceOriginals || settings.OutputMode == "folder")
                {
                    string dir = ToolHelp.OutputDir(f.Path);
                    // Outside folder mode the name gets " (tagged)", so "song" becomes "song
                    // (tagged)" followed by t.Spec.Ext. Folder mode keeps the base name in the
                    // output directory.
                    string name = Path.GetFileNameWithoutExtension(f.Path) + (settings.OutputMode == "folder" ? "" : " (tagged)") + t.Spec.Ext;
                    // Naming.Unique is checked against every other queued job's output and the
                    // source path, so two jobs in a batch do not get the same name.
                    job.Output = Morph.Media.Naming.Unique(Path.Combine(dir, name), Work.Jobs.Where(j => !ReferenceEquals(j, job)).Select(j => j.Output).Append(f.Path).ToList());
                }
            }
            // After all jobs are queued, the app shows the Convert page and starts the queue
            // through the main window.
            Kit.Navigate?.Invoke("Convert");
            (System.Windows.Application.Current.MainWindow as MainWindow)?.Convert?.StartQuietly();
        }
	}
