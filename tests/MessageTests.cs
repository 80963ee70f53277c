/*
 * Runs the text, gallery and file message screens end to end against the TestHost backend. Each
 * screen is opened with a Base64 webdata extra and driven through its buttons and dialogs. Results
 * are checked by the toasts it shows and by the lines the backend appends to sent.jsonl. Writing a
 * wrong password preference makes the backend refuse sends with 401, which reaches the failure
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Xunit;

namespace AppLib.Tests
{
    public class MessageTests : IDisposable
    {
        readonly TestHost host = new TestHost();

        public void Dispose() { host.Dispose(); }

        static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// Starts T through Host, with the optional text as a Base64 webdata extra and -1 as the
        /// request code.
        /// </summary>
        static T Open<T>(string webText = null) where T : Android.App.Activity
        {
            var intent = new Intent(Android.App.Application.Context, typeof(T));
            if (webText != null) intent.PutExtra("webdata", B64(webText));
            return (T)Host.StartActivity(Android.App.Application.Context, intent, -1);
        }

        /// <summary>
        /// Reads the backend's log in its data folder, one JSON per line; when there is no file,
        /// nothing was sent.
        /// </summary>
        List<JsonNode> Sent()
        {
            var log = Path.Combine(host.Home, "server", "sent.jsonl");
            return File.Exists(log) ? File.ReadAllLines(log).Select(l => JsonNode.Parse(l)).ToList() : new List<JsonNode>();
        }

        /// <summary>
        /// Clicks a button on the last dialog the host saw; with no dialog shown this throws a
        /// NullReferenceException.
        /// </summary>
        static void Press(DialogButtonType button) { Host.LastDialog.GetButton((int)button).PerformClick(); }

        /// <summary>
        /// Toasts may arrive from a background thread, so the list is read under its lock on each
        /// poll until the text appears or WaitFor stops.
        /// </summary>
        static bool Toasted(string text) { return Host.WaitFor(() => { lock (Host.Toasts) return Host.Toasts.Contains(text); }); }

        [Fact]
        public void TextMessageCountsConfirmsAndSends()
        {
            // The page's prefix shows trimmed in TvFor but is sent with its space ahead of the
            // typed text: Class 5: and Hello parents become Class 5: Hello parents.
            var screen = Open<TextScreen>("Class 5: ");
            Assert.Equal("Class 5:", screen.TvFor.Text);

            // 5001 characters turns off both send buttons and turns the count red.
            screen.EtMessage.Text = new string('a', 5001);
            Assert.False(screen.BtnSendAsText.Enabled || screen.BtnSendAsImage.Enabled);
            Assert.Equal(Color.Red, screen.TvChar.CurrentTextColor);
            // Three spaces count as three characters and enable the buttons, yet sending them
            // opens no confirmation dialog.
            screen.EtMessage.Text = "   ";
            Assert.True(screen.BtnSendAsText.Enabled && screen.BtnSendAsImage.Enabled);
            Assert.Equal(Color.Gray, screen.TvTotal.CurrentTextColor);
            Assert.Equal("3", screen.TvChar.Text);
            screen.BtnSendAsText.PerformClick();
            Assert.Null(Host.LastDialog);

            screen.EtMessage.Text = "Hello parents";
            screen.BtnSendAsText.PerformClick();
            Press(DialogButtonType.Positive);

            Assert.True(Host.WaitFor(() => screen.IsFinishing));
            Assert.True(Toasted("Sent"));
            var sent = Sent().Single();
            Assert.Equal("2", (string)sent["msgType"]);
            Assert.Equal(B64("Class 5: Hello parents"), (string)sent["msgTextB64"]);
            Assert.Equal(TestHost.Mobile, (string)sent["mobileNo"]);
        }

        [Fact]
        public void ServerErrorKeepsTheTextScreenOpen()
        {
            // With the wrong password the send gets 401, so the screen stays open and nothing
            // reaches sent.jsonl.
            PxtDroidCore.PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, "wrong");
            var screen = Open<TextScreen>();
            screen.EtMessage.Text = "Hello";
            screen.BtnSendAsText.PerformClick();
            Press(DialogButtonType.Positive);

            Assert.True(Toasted("Something went wrong! Error Code 401"));
            Assert.False(screen.IsFinishing);
            Assert.Empty(Sent());
        }

        [Fact]
        public void BackAsksAndContinueEditingKeepsTheText()
        {
            var screen = Open<TextScreen>();
            screen.EtMessage.Text = "Draft";
            // Back with a draft asks first: the positive button keeps the screen and its text, the
            // negative one closes it.
            screen.OnBackPressed();
            Assert.Equal("Continue Editing", Host.LastDialog.GetButton((int)DialogButtonType.Positive).Text);
            Press(DialogButtonType.Positive);
            Assert.False(screen.IsFinishing);
            Assert.Equal("Draft", screen.EtMessage.Text);

            screen.OnBackPressed();
            Press(DialogButtonType.Negative);
            Assert.True(screen.IsFinishing);
        }

        [Fact]
        public void KeypadShowsAndHidesTheDoneButton()
        {
            var screen = Open<TextScreen>();
            Assert.Equal(ViewStates.Gone, screen.BtnDone.Visibility);
            // Calling OnCreateInputConnection shows the Done button. Pressing it, Back before the
            // IME, or the editor's Done action each hide it again.
            screen.EtMessage.OnCreateInputConnection(new EditorInfo());
            Assert.Equal(ViewStates.Visible, screen.BtnDone.Visibility);
            screen.BtnDone.PerformClick();
            Assert.Equal(ViewStates.Gone, screen.BtnDone.Visibility);
            screen.EtMessage.OnCreateInputConnection(new EditorInfo());
            screen.EtMessage.OnKeyPreIme(Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back));
            Assert.Equal(ViewStates.Gone, screen.BtnDone.Visibility);
            screen.EtMessage.OnCreateInputConnection(new EditorInfo());
            screen.EtMessage.OnEditorAction(ImeAction.Done);
            Assert.Equal(ViewStates.Gone, screen.BtnDone.Visibility);
        }

        /// <summary>Opens the as-image dialog and gives the width of the preview it renders.</summary>
        int PreviewWidth(TextScreen screen, string text)
        {
            screen.EtMessage.Text = text;
            screen.BtnSendAsImage.PerformClick();
            var preview = Host.LastDialog.View.FindViewById<ImageView>(Resource.Id.preview);
            // The preview bitmap appears asynchronously, hence the wait; cancelling afterwards
            // lets the next call open a new dialog.
            Assert.True(Host.WaitFor(() => preview.Bitmap != null));
            var width = preview.Bitmap.Width;
            Press(DialogButtonType.Negative);
            return width;
        }

        [Fact]
        public void ImageWidthFollowsCharacterAndLineBreakThresholds()
        {
            var screen = Open<TextScreen>();
            // As asserted, a short note gives a width of 400, seven lines give 500, twelve lines
            // or 250 characters give 600, and 401 characters give 800.
            Assert.Equal(400, PreviewWidth(screen, "Short note"));
            Assert.Equal(500, PreviewWidth(screen, "1\n2\n3\n4\n5\n6\n7"));
            Assert.Equal(600, PreviewWidth(screen, "1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12"));
            Assert.Equal(600, PreviewWidth(screen, new string('w', 250)));
            Assert.Equal(800, PreviewWidth(screen, new string('w', 401)));
        }

        [Fact]
        public void TextAsImageRendersThemesAndUploads()
        {
            var screen = Open<TextScreen>("Class 5: ");
            screen.EtMessage.Text = "Picnic on Friday";
            screen.BtnSendAsImage.PerformClick();
            var view = Host.LastDialog.View;
            var spinner = view.FindViewById<Spinner>(Resource.Id.themes);
            var preview = view.FindViewById<ImageView>(Resource.Id.preview);
            // Theme 1 is preselected on a first open. Choosing theme 0 and centring must render a
            // JPEG whose corner pixel is near white, and that choice is saved as White so the next
            // open starts at 0.
            Assert.Equal(1, spinner.SelectedItemPosition);
            Assert.True(Host.WaitFor(() => preview.Bitmap != null));

            spinner.Select(0);
            view.FindViewById<ImageButton>(Resource.Id.center).PerformClick();
            Assert.True(Host.WaitFor(() => preview.Bitmap != null && preview.Bitmap.Height > 0));
            // The rendered image is written as the only .jpg in temp storage and must be gone once
            // the upload is done.
            var jpeg = Directory.GetFiles(host.State.TempStoragePath, "*.jpg").Single();
            var corner = SkiaSharp.SKBitmap.Decode(jpeg).GetPixel(2, 2);
            Assert.True(corner.Red > 240 && corner.Green > 240 && corner.Blue > 240);
            Press(DialogButtonType.Positive);

            Assert.True(Host.WaitFor(() => screen.IsFinishing));
            Assert.False(File.Exists(jpeg));
            var sent = Sent().Single();
            // Type 3 marks a text sent as an image; its bytes must exist under files with the name
            // given in msgResId.
            Assert.Equal("3", (string)sent["msgType"]);
            Assert.True(File.Exists(host.ServerPath("files", (string)sent["msgResId"])));
            Assert.Equal("White", PxtDroidCore.PlatformUtils.GetStringPreference(screen.AppPrefs, "LastSelectedOption", ""));

            var again = Open<TextScreen>();
            again.EtMessage.Text = "Again";
            again.BtnSendAsImage.PerformClick();
            Assert.Equal(0, Host.LastDialog.View.FindViewById<Spinner>(Resource.Id.themes).SelectedItemPosition);
        }

        [Fact]
        public void ImageUploadStopsOnSizeLimitAndFailedResource()
        {
            var screen = Open<TextScreen>();
            screen.EtMessage.Text = "Too big";
            screen.BtnSendAsImage.PerformClick();
            var preview = Host.LastDialog.View.FindViewById<ImageView>(Resource.Id.preview);
            Assert.True(Host.WaitFor(() => preview.Bitmap != null));
            var jpeg = Directory.GetFiles(host.State.TempStoragePath, "*.jpg").Single();
            // One byte over 5242880 (5 MiB) raises the size-limit toast. Pressing the image button
            // again re-renders the JPEG under that limit, and the wrong password then gets 401
            // instead.
            File.WriteAllBytes(jpeg, new byte[5242881]);
            Press(DialogButtonType.Positive);
            Assert.True(Toasted("File Size Limit Exceeded."));

            PxtDroidCore.PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, "wrong");
            screen.BtnSendAsImage.PerformClick();
            Assert.True(Host.WaitFor(() => new FileInfo(jpeg).Length < 5242880));
            Press(DialogButtonType.Positive);
            Assert.True(Toasted("Something went wrong! Error Code 401"));
            Assert.Empty(Sent());
            Assert.False(screen.IsFinishing);
        }

        static string Photo(string folder, string name, int width, int height)
        {
            var path = Path.Combine(folder, name);
            // Writes a blank JPEG of the given size at quality 90 and gives its path, so the
            // gallery screen gets real image files.
            using (var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888))
            using (var file = File.Create(path))
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 90, file);
            return path;
        }

        [Fact]
        public void GalleryPhotoIsPickedCompressedConfirmedAndPosted()
        {
            Host.GrantedPermissions.Add(Android.Manifest.Permission.ReadExternalStorage);
            // At 2560 by 1440 the upload can be checked for scaling: the stored file must be 1280
            // wide.
            var photo = Photo(host.Home, "class.jpg", 2560, 1440);
            var screen = Open<GalleryScreen>("Class photo");
            var chooser = Host.ExternalIntents.Single();
            Assert.Equal(Intent.ActionChooser, chooser.Action);

            // Request code 2 with Result.Ok hands the picked photo back as a file URI.
            screen.DeliverResult(2, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + photo) });
            Assert.True(Host.WaitFor(() => Host.LastDialog != null));
            Assert.NotNull(Host.LastDialog.View.FindViewById<ImageView>(Resource.Id.thumbnail).Bitmap);
            Assert.Equal(2, Directory.GetFiles(screen.TempStoragePath).Length);
            // Stopping and resuming while the dialog is open must leave the confirmation usable.
            screen.Stop();
            screen.Resume();
            Press(DialogButtonType.Positive);

            Assert.True(Host.WaitFor(() => screen.IsFinishing));
            // Temp storage held two files while the dialog was open and must be empty after
            // posting, while the original photo stays where it was.
            Assert.Empty(Directory.GetFiles(screen.TempStoragePath));
            Assert.True(File.Exists(photo));
            var sent = Sent().Single();
            Assert.Equal("img", (string)sent["msgType"]);
            Assert.Equal(B64("Class photo"), (string)sent["msgTextB64"]);
            Assert.Equal(1280, SkiaSharp.SKBitmap.Decode(host.ServerPath("files", (string)sent["msgResId"])).Width);
        }

        [Fact]
        public void GalleryPermissionDenialCancelAndBadPicksFinish()
        {
            var denied = Open<GalleryScreen>();
            // Without the permission, opening the screen requests it, and a denial finishes the
            // screen.
            Assert.Equal(GalleryPhotoMessageBase.PERM_READ_GALLERY_DATA, Host.PermissionRequests.Single().Item2);
            denied.OnRequestPermissionsResult(1, new string[0], new[] { Permission.Denied });
            Assert.True(denied.IsFinishing);

            // Cancelling the confirmation finishes the screen and empties temp storage. A .gif and
            // a missing file each finish the screen with their own toast, and none of the three
            // sends anything.
            var granted = Open<GalleryScreen>();
            granted.OnRequestPermissionsResult(1, new string[0], new[] { Permission.Granted });
            granted.DeliverResult(2, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + Photo(host.Home, "a.jpg", 50, 50)) });
            Assert.True(Host.WaitFor(() => Host.LastDialog != null));
            Press(DialogButtonType.Negative);
            Assert.True(granted.IsFinishing);
            Assert.Empty(Directory.GetFiles(granted.TempStoragePath));

            var gif = Open<GalleryScreen>();
            File.WriteAllText(Path.Combine(host.Home, "a.gif"), "gif");
            gif.DeliverResult(2, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + Path.Combine(host.Home, "a.gif")) });
            Assert.True(gif.IsFinishing);
            var missing = Open<GalleryScreen>();
            missing.DeliverResult(2, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + Path.Combine(host.Home, "none.jpg")) });
            Assert.True(missing.IsFinishing);
            Assert.Contains("只支持扩展名是 .jpg/.png/.jpeg/.bmp 的图片文件", Host.Toasts);
            Assert.Contains("文件不存在", Host.Toasts);
            Assert.Empty(Sent());
        }

        [Fact]
        public void FileIsPickedConfirmedAndSent()
        {
            // With the SDK level set to Lollipop and a file already picked, the confirmation is
            // showing as soon as the screen opens; its message starts with the page text and names
            // the file.
            Host.SdkInt = Android.OS.BuildVersionCodes.Lollipop;
            Host.PickedFile = Path.Combine(host.Home, "homework.pdf");
            File.WriteAllText(Host.PickedFile, "page 1");
            var screen = Open<FileScreen>("Maths");
            Assert.Contains("homework.pdf", Host.LastDialog.Message);
            Assert.StartsWith("Maths", Host.LastDialog.Message);
            Press(DialogButtonType.Positive);

            Assert.True(Host.WaitFor(() => screen.IsFinishing));
            Assert.True(Toasted(AppStrings.TXT_MSG_SENDING_FILE_SUCCESS));
            Assert.Empty(Directory.GetFiles(screen.TempStoragePath));
            var sent = Sent().Single();
            // msgType 1 marks a file, which the backend stores byte for byte under the resource
            // id.
            Assert.Equal("1", (string)sent["msgType"]);
            Assert.Equal("homework.pdf", (string)sent["msgResName"]);
            Assert.Equal(B64("Maths"), (string)sent["msgTextB64"]);
            Assert.Equal("page 1", File.ReadAllText(host.ServerPath("files", (string)sent["msgResId"])));
        }

        [Fact]
        public void FilePermissionNothingPickedTooBigAndRefused()
        {
            var asked = Open<FileScreen>();
            // A denied read permission finishes the screen with a toast; once it is granted,
            // opening with no picked file finishes at once.
            asked.OnRequestPermissionsResult(FileMessageBase.PERM_READ_EXTERNAL_DATA, new string[0], new[] { Permission.Denied });
            Assert.True(asked.IsFinishing);
            Assert.Contains("Permission to read files denied", Host.Toasts);

            Host.GrantedPermissions.Add(Android.Manifest.Permission.ReadExternalStorage);
            Assert.True(Open<FileScreen>().IsFinishing);

            Host.PickedFile = Path.Combine(host.Home, "video.mp4");
            // Ten MiB plus one byte is too big: the too-big toast shows and temp storage is
            // emptied.
            File.WriteAllBytes(Host.PickedFile, new byte[10 * 1024 * 1024 + 1]);
            var big = Open<FileScreen>();
            Press(DialogButtonType.Positive);
            Assert.True(Toasted(AppStrings.TXT_ERROR_FILE_TOO_BIG));
            Assert.Empty(Directory.GetFiles(big.TempStoragePath));

            // Unlike the text screen, a refused file send finishes the screen, with the
            // network-error text formatted with 401.
            PxtDroidCore.PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, "wrong");
            File.WriteAllText(Host.PickedFile, "clip");
            var refused = Open<FileScreen>();
            Press(DialogButtonType.Positive);
            Assert.True(Host.WaitFor(() => refused.IsFinishing));
            Assert.Contains(string.Format(AppStrings.TXT_NETWORK_ERROR_N_1, 401), Host.Toasts);
            Assert.Empty(Directory.GetFiles(refused.TempStoragePath));
            Assert.Empty(Sent());
        }
    }
}
