/*
 * Lets the user write a message of up to 5000 characters and send it through a public messaging
 * service, either as plain text or as a rendered JPEG image. OnCreate decodes an optional Base64
 * prefix from the launching intent. Init must run after the view properties, TempStoragePath and
 * theme resource ids are set, because it reads all of them to build the theme table and wire the
 * buttons. Sending as an image opens a dialog. In that dialog, the style spinner, the alignment
 * buttons and the watermark controls each re-render the preview into one timestamp-named file
 * through ShowProgressAsync, and confirming uploads that file. Both send paths request a session
 * key with InitPublicMsg before calling SendPublicMsg, and OnStop deletes the temporary images.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Android.Text;
using Android.Content;
using Android.OS;
using Android.Net;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Views;
using Android.Views.InputMethods;

using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

using PxtDroidCore;

namespace AppLib
{
	public class TextMessageBase:PxtDroidCore.Activity
	{

		/// <summary>
		/// UTC timestamp fixed once in Init. It names the rendered image file and is sent as the
		/// image's resource name.
		/// </summary>
		string tmpAppend = string.Empty;
		/// <summary>
		/// Full path of the rendered JPEG under TempStoragePath. Every preview overwrites it,
		/// confirming uploads it, and OnStop deletes it.
		/// </summary>
		string tmpBitmap = string.Empty;
		/// <summary>
		/// Target of the quality-80 recompression in ShowProgressAsync. OnStop and UploadImageFile
		/// delete the file it names, but only when that file exists.
		/// </summary>
		string tempImagePath = string.Empty;
		/// <summary>
		/// Text decoded from the intent extra. Both send paths put it in front of the typed
		/// message, and Init shows it in TvFor.
		/// </summary>
		string watermarkText = "";

		/// <summary>
		/// View references the hosting code assigns before Init. Init and the click handlers
		/// dereference them without null checks.
		/// </summary>
		public TextMessageEditText EtMessage { get; set; }
		public Button BtnDone { get; set; }

		public LinearLayout OuterLayout { get; set; }

		public TextView TvChar { get; set; }

		public Button BtnSendAsText { get; set; }

		public Button BtnSendAsImage { get; set; }

		public Button BtnCancel { get; set; }

		public TextView TvTotal { get; set; }

		public TextView TvFor { get; set; }

		/// <summary>
		/// Inflated content of the image-confirm dialog, or null when no such dialog is open. The
		/// render and enable/disable paths check it before touching dialog views.
		/// </summary>
		View DlgOuterView { get; set; }

		/// <summary>
		/// Layout and view ids that BtnSendAsImage_Click uses to inflate the dialog and find its
		/// children. They must be valid before that button is clicked.
		/// </summary>
		public int PromptViewResId { get; set; }

		ProgressBar PbPreviewProgress { get; set; }

		public int PbProgressResId { get; set; }

		ImageView ImgPreview { get; set; }

		public int PreviewImageResId { get; set; }

		CheckBox ChkWatermark { get; set; }

		public int ChkWatermarkResId { get; set; }

		SeekBar WatermarkSeekBar { get; set; }

		public int SbWatermarkResId { get; set; }

		LinearLayout WatermarkLinearLayout { get; set; }

		public int LlWatermarkResId { get; set; }

		Spinner StylesSpinner { get; set; }

		public int SpinnerResId { get; set; }

		ArrayAdapter SpinnerAdapter { get; set; }

		public int AdapterDataResId { get; set; }

		public int AdapterViewResId { get; set; }

		ImageButton BtnTextLeft { get; set; }

		public int LeftBtnResId { get; set; }

		ImageButton BtnTextCenter { get; set; }

		public int CenterBtnResId { get; set; }

		ImageButton BtnTextRight { get; set; }

		public int RightBtnResId { get; set; }

		/// <summary>
		/// Tint that marks the active alignment button. The other two buttons get a null filter.
		/// </summary>
		public Color BtnColor { get; set; }

		/// <summary>
		/// Colour that fills the whole bitmap under the inset tiled drawable in rendering mode 3,
		/// leaving a visible frame.
		/// </summary>
		public Color TipTileBorderColor { get; set; }

		/// <summary>
		/// Each theme has a drawable id and a text colour id. SetAccentColorsV1 reads them during
		/// Init, so they must be set before Init runs.
		/// </summary>
		public int ThemeYellowNoteResId { get; set; }

		public int ThemeYellowNoteTxtClrId { get; set; }

		public int ThemeBlueNoteResId { get; set; }

		public int ThemeBlueNoteTxtClrId { get; set; }

		public int ThemeGreenNoteResId { get; set; }

		public int ThemeGreenNoteTxtClrId { get; set; }

		public int ThemeClassicBoardResId { get; set; }

		public int ThemeClassicBoardTxtClrId { get; set; }

		/// <summary>
		/// The Black Board and Green Board themes have no text colour id because they use white
		/// text.
		/// </summary>
		public int ThemeBlackBoardResId { get; set; }

		public int ThemeGreenBoardResId { get; set; }

		public int ThemeCorkBoardResId { get; set; }

		public int ThemeCorkBoardTxtClrId { get; set; }

		public int ThemeCalmIvoryResId { get; set; }

		public int ThemeCalmIvoryTxtClrId { get; set; }

		public int ThemeBrightBlueResId { get; set; }

		public int ThemeBrightBlueTxtClrId { get; set; }

		public int ThemeVintageResId { get; set; }

		public int ThemeVintageTxtClrId { get; set; }

		public int ThemeAngelPinkResId { get; set; }

		public int ThemeAngelPinkTxtClrId { get; set; }

		public int ThemeElegantStripsResId { get; set; }

		public int ThemeElegantStripsTxtClrId { get; set; }

		public int ThemeVibrantResId { get; set; }

		public int ThemeVibrantTxtClrId { get; set; }

		public int ThemeVividResId { get; set; }

		public int ThemeVividTxtClrId { get; set; }

		public int ThemeBrickWallResId { get; set; }

		public int ThemeBrickWallTxtClrId { get; set; }

		public int ThemeRedLeatherResId { get; set; }

		public int ThemeRedLeatherTxtClrId { get; set; }

		public int SimpleAlertDlgThemeId { get; set; }

		/// <summary>
		/// Dialog currently on screen. The click handlers and OnDlgDismiss null it, while the
		/// render handlers call Dismiss on it after a failed render.
		/// </summary>
		PxtDroidCore.SimpleAlertDialog DlgPrompt;

		/// <summary>
		/// When false, the dialog unchecks and disables the watermark checkbox, disables the seek
		/// bar and hides the watermark row.
		/// </summary>
		bool ShowWatermarkOption = false;

		/// <summary>
		/// Mirrors the watermark checkbox. The alpha preference is saved on confirm only while this
		/// is true.
		/// </summary>
		bool WatermarkChecked = false;

		public string TempStoragePath { get; set; }

		/// <summary>
		/// The 17 themes built by SetAccentColorsV1. Spinner positions index this array directly,
		/// so the adapter's data resource must list at most 17 entries, in the same order.
		/// </summary>
		TipTileTheme[] arrayOfThemes;

		/// <summary>
		/// Set to 1 (Yellow) each time the image dialog opens, unless a saved display name matches
		/// another theme.
		/// </summary>
		int selectedThemeIndex;

		/// <summary>
		/// Seek bar progress, used as the watermark paint's alpha. It stays 0 until the seek bar is
		/// released in the dialog.
		/// </summary>
		int watermarkAlpha;

		/// <summary>
		/// Holds "left", "center_horizontal" or "right". It is null until an alignment button is
		/// clicked, and null renders as left-aligned.
		/// </summary>
		string textGravity;

		/// <summary>
		/// Display width in pixels, captured on each resume. The image preview uses 30% of it.
		/// </summary>
		int baseScreenWidth;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);


			// The extra's key comes from the AppLibStr table. A missing extra yields null, which
			// the next check turns into an empty string.
			string base64Text = Intent.GetStringExtra(AppLibStr.GetString(AppLibStrResId.ext_path));

			if (string.IsNullOrEmpty(base64Text))
			{
				base64Text = "";
			}

			if (!String.IsNullOrEmpty(base64Text))
			{
				// Base64 first, then UTF-8. A malformed value throws and is swallowed, leaving
				// watermarkText empty, so Init hides TvFor.
				try
				{
					watermarkText = Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
				}
				catch (Exception)
				{
				}
			}

		}

		public void Init()
		{
			// SetFinishOnTouchOutside exists from API level 11. Passing false stops a touch
			// outside a dialog-styled activity from closing it and losing the text.
			if ((int)Build.VERSION.SdkInt >= 11)
			{
				SetFinishOnTouchOutside(false);
			}

			SetAccentColorsV1();

			// Because the timestamp is taken once here, every preview in this activity's life
			// writes to the same tmpBitmap path.
			tmpAppend = DateTime.UtcNow.ToString(PxtDroidCore.Consts.DateTimeStrFormat);

			tmpBitmap = System.IO.Path.Combine(TempStoragePath, tmpAppend + ".jpg");

			// The counter shows 0 until the first TextChanged event updates it.
			TvChar.Text = "0";

			if (!String.IsNullOrEmpty(watermarkText))
			{
				TvFor.Text = watermarkText.Trim();
			}
			else
			{
				TvFor.Visibility = ViewStates.Gone;
			}

			EtMessage.Screen = this;

			EtMessage.TextChanged += EtMessage_TextChanged;

			// Done stays hidden until OnKeypadUp reports the soft keyboard.
			BtnDone.Visibility = ViewStates.Gone;

			BtnDone.Click += BtnDone_Click;


			// Invisible rather than Gone, so the Cancel button still takes up its space in the
			// layout.
			BtnCancel.Visibility = ViewStates.Invisible;

			BtnSendAsText.Click += BtnSendAsText_Click;

			BtnSendAsImage.Click += BtnSendAsImage_Click;

		}

		protected override void OnResume()
		{


			base.OnResume();

			// Read on every resume so that a later image dialog sizes its preview from the current
			// width.
			this.baseScreenWidth = this.WindowManager.DefaultDisplay.Width;

		}

		/// <summary>
		/// Runs after a render. It re-enables the style and alignment controls, and re-enables the
		/// seek bar only while the watermark is checked. It does nothing once the dialog has
		/// closed.
		/// </summary>
		void ControlsEnabled()
		{
			if (DlgOuterView != null)
			{
				StylesSpinner.Enabled = true;
				BtnTextLeft.Enabled = true;
				BtnTextCenter.Enabled = true;
				BtnTextRight.Enabled = true;
				if (ShowWatermarkOption)
				{
					ChkWatermark.Enabled = true;
					WatermarkSeekBar.Enabled = WatermarkChecked;
				}
			}
		}

		/// <summary>
		/// Runs at the start of each render so the dialog's inputs are inactive until
		/// ControlsEnabled runs. It does nothing when no dialog is open.
		/// </summary>
		void ControlsDisabled()
		{
			if (DlgOuterView != null)
			{


				StylesSpinner.Enabled = false;
				BtnTextLeft.Enabled = false;
				BtnTextCenter.Enabled = false;
				BtnTextRight.Enabled = false;
				if (ShowWatermarkOption)
				{
					ChkWatermark.Enabled = false;
					WatermarkSeekBar.Enabled = false;
				}
			}

		}

		public override void OnBackPressed()
		{
			// With any non-blank text, leaving asks first; "Continue Editing" stays with the text,
			// and "Cancel" discards it by running the default back action.
			if (EtMessage.Text.Trim().Length > 0)
			{
				DlgPrompt = new SimpleAlertDialog(this, this.SimpleAlertDlgThemeId, string.Empty, "Changing the message before saving will erase this message. Do you want to continue editing or discard this message?", null);

				DlgPrompt.SetPositiveButton("Continue Editing", delegate { });

				// Calling base.OnBackPressed directly skips this override, so the prompt does not
				// appear a second time.
				DlgPrompt.SetNegativeButton("Cancel", delegate { base.OnBackPressed(); });

				DlgPrompt.Display(false, null);
			}
			else
			{
				base.OnBackPressed();
			}
		}

		private void SetAccentColorsV1()
		{

			// The array index is the spinner position. The rendering mode picks how
			// CreateTipTileImageWithText paints the background: 2 fills a plain colour, 1 draws a
			// nine-patch, and 3 tiles a bitmap inside a border.
			arrayOfThemes = new TipTileTheme[17];

			arrayOfThemes[0] = new TipTileTheme();
			// White is the only theme here that uses mode 2. It takes a background colour and no
			// drawable.
			arrayOfThemes[0].SetRenderingMode(2);
			arrayOfThemes[0].SetDisplayText("White");
			arrayOfThemes[0].SetFontColor(Color.Gray);
			arrayOfThemes[0].SetBackgroundColor(Color.White);
			arrayOfThemes[0].SetLeftMargin(15);
			arrayOfThemes[0].SetTopMargin(15);
			arrayOfThemes[0].SetRightMargin(15);
			arrayOfThemes[0].SetBottomMargin(15);

			arrayOfThemes[1] = new TipTileTheme();
			arrayOfThemes[1].SetDisplayText("Yellow");
			arrayOfThemes[1].SetThinBackgroundDrawable(ThemeYellowNoteResId);
			// Resources.GetColor turns a colour resource id into a Color, and it throws if the id
			// does not resolve.
			arrayOfThemes[1].SetFontColor(Resources.GetColor(ThemeYellowNoteTxtClrId));
			arrayOfThemes[1].SetLeftMargin(40);
			arrayOfThemes[1].SetTopMargin(40);
			arrayOfThemes[1].SetRightMargin(40);
			arrayOfThemes[1].SetBottomMargin(40);

			arrayOfThemes[2] = new TipTileTheme();
			arrayOfThemes[2].SetDisplayText("Blue");
			arrayOfThemes[2].SetThinBackgroundDrawable(ThemeBlueNoteResId);
			arrayOfThemes[2].SetFontColor(Resources.GetColor(ThemeBlueNoteTxtClrId));
			arrayOfThemes[2].SetLeftMargin(40);
			arrayOfThemes[2].SetTopMargin(40);
			arrayOfThemes[2].SetRightMargin(40);
			arrayOfThemes[2].SetBottomMargin(40);

			arrayOfThemes[3] = new TipTileTheme();
			arrayOfThemes[3].SetDisplayText("Green");
			arrayOfThemes[3].SetThinBackgroundDrawable(ThemeGreenNoteResId);
			arrayOfThemes[3].SetFontColor(Resources.GetColor(ThemeGreenNoteTxtClrId));
			arrayOfThemes[3].SetLeftMargin(40);
			arrayOfThemes[3].SetTopMargin(40);
			arrayOfThemes[3].SetRightMargin(40);
			arrayOfThemes[3].SetBottomMargin(40);

			arrayOfThemes[4] = new TipTileTheme();
			arrayOfThemes[4].SetDisplayText("Classic Board");
			arrayOfThemes[4].SetThinBackgroundDrawable(ThemeClassicBoardResId);
			arrayOfThemes[4].SetFontColor(Resources.GetColor(ThemeClassicBoardTxtClrId));
			arrayOfThemes[4].SetLeftMargin(40);
			arrayOfThemes[4].SetTopMargin(40);
			arrayOfThemes[4].SetRightMargin(40);
			arrayOfThemes[4].SetBottomMargin(40);

			arrayOfThemes[5] = new TipTileTheme();
			arrayOfThemes[5].SetDisplayText("Black Board");
			arrayOfThemes[5].SetThinBackgroundDrawable(ThemeBlackBoardResId);
			arrayOfThemes[5].SetFontColor(Color.White);
			arrayOfThemes[5].SetLeftMargin(40);
			arrayOfThemes[5].SetTopMargin(40);
			arrayOfThemes[5].SetRightMargin(40);
			arrayOfThemes[5].SetBottomMargin(40);

			arrayOfThemes[6] = new TipTileTheme();
			arrayOfThemes[6].SetDisplayText("Green Board");
			arrayOfThemes[6].SetThinBackgroundDrawable(ThemeGreenBoardResId);
			arrayOfThemes[6].SetFontColor(Color.White);
			arrayOfThemes[6].SetLeftMargin(40);
			arrayOfThemes[6].SetTopMargin(40);
			arrayOfThemes[6].SetRightMargin(40);
			arrayOfThemes[6].SetBottomMargin(40);

			arrayOfThemes[7] = new TipTileTheme();
			arrayOfThemes[7].SetDisplayText("Cork Board");
			// Mode 3 casts the drawable to BitmapDrawable, so this resource must be a plain
			// bitmap, not a nine-patch.
			arrayOfThemes[7].SetRenderingMode(3);
			arrayOfThemes[7].SetThinBackgroundDrawable(ThemeCorkBoardResId);
			arrayOfThemes[7].SetFontColor(Resources.GetColor(ThemeCorkBoardTxtClrId));
			arrayOfThemes[7].SetLeftMargin(40);
			arrayOfThemes[7].SetTopMargin(40);
			arrayOfThemes[7].SetRightMargin(40);
			arrayOfThemes[7].SetBottomMargin(40);

			arrayOfThemes[8] = new TipTileTheme();
			arrayOfThemes[8].SetDisplayText("Calm Ivory");
			arrayOfThemes[8].SetThinBackgroundDrawable(ThemeCalmIvoryResId);
			arrayOfThemes[8].SetFontColor(Resources.GetColor(ThemeCalmIvoryTxtClrId));
			arrayOfThemes[8].SetLeftMargin(40);
			arrayOfThemes[8].SetTopMargin(40);
			arrayOfThemes[8].SetRightMargin(40);
			arrayOfThemes[8].SetBottomMargin(40);

			arrayOfThemes[9] = new TipTileTheme();
			arrayOfThemes[9].SetDisplayText("Bright Blue");
			arrayOfThemes[9].SetThinBackgroundDrawable(ThemeBrightBlueResId);
			arrayOfThemes[9].SetFontColor(Resources.GetColor(ThemeBrightBlueTxtClrId));
			// Bright Blue, Vintage and Elegant Strips use wider or narrower margins (45, 50 and
			// 35) than the usual 40. Margins shrink the text wrap width and add to the bitmap
			// height.
			arrayOfThemes[9].SetLeftMargin(45);
			arrayOfThemes[9].SetTopMargin(45);
			arrayOfThemes[9].SetRightMargin(45);
			arrayOfThemes[9].SetBottomMargin(45);

			arrayOfThemes[10] = new TipTileTheme();
			arrayOfThemes[10].SetDisplayText("Vintage");
			arrayOfThemes[10].SetThinBackgroundDrawable(ThemeVintageResId);
			arrayOfThemes[10].SetFontColor(Resources.GetColor(ThemeVintageTxtClrId));
			arrayOfThemes[10].SetLeftMargin(50);
			arrayOfThemes[10].SetTopMargin(50);
			arrayOfThemes[10].SetRightMargin(50);
			arrayOfThemes[10].SetBottomMargin(50);

			arrayOfThemes[11] = new TipTileTheme();
			arrayOfThemes[11].SetDisplayText("Angel Pink");
			arrayOfThemes[11].SetThinBackgroundDrawable(ThemeAngelPinkResId);
			arrayOfThemes[11].SetFontColor(Resources.GetColor(ThemeAngelPinkTxtClrId));
			arrayOfThemes[11].SetLeftMargin(40);
			arrayOfThemes[11].SetTopMargin(40);
			arrayOfThemes[11].SetRightMargin(40);
			arrayOfThemes[11].SetBottomMargin(40);

			arrayOfThemes[12] = new TipTileTheme();
			arrayOfThemes[12].SetDisplayText("Elegant Strips");
			arrayOfThemes[12].SetThinBackgroundDrawable(ThemeElegantStripsResId);
			arrayOfThemes[12].SetFontColor(Resources.GetColor(ThemeElegantStripsTxtClrId));
			arrayOfThemes[12].SetLeftMargin(35);
			arrayOfThemes[12].SetTopMargin(35);
			arrayOfThemes[12].SetRightMargin(35);
			arrayOfThemes[12].SetBottomMargin(35);

			arrayOfThemes[13] = new TipTileTheme();
			arrayOfThemes[13].SetDisplayText("Vibrant");
			arrayOfThemes[13].SetThinBackgroundDrawable(ThemeVibrantResId);
			arrayOfThemes[13].SetFontColor(Resources.GetColor(ThemeVibrantTxtClrId));
			arrayOfThemes[13].SetLeftMargin(40);
			arrayOfThemes[13].SetTopMargin(40);
			arrayOfThemes[13].SetRightMargin(40);
			arrayOfThemes[13].SetBottomMargin(40);

			arrayOfThemes[14] = new TipTileTheme();
			arrayOfThemes[14].SetDisplayText("Vivid");
			arrayOfThemes[14].SetThinBackgroundDrawable(ThemeVividResId);
			arrayOfThemes[14].SetFontColor(Resources.GetColor(ThemeVividTxtClrId));
			arrayOfThemes[14].SetLeftMargin(40);
			arrayOfThemes[14].SetTopMargin(40);
			arrayOfThemes[14].SetRightMargin(40);
			arrayOfThemes[14].SetBottomMargin(40);

			arrayOfThemes[15] = new TipTileTheme();
			arrayOfThemes[15].SetRenderingMode(3);
			arrayOfThemes[15].SetDisplayText("Brick Wall");
			arrayOfThemes[15].SetThinBackgroundDrawable(ThemeBrickWallResId);
			arrayOfThemes[15].SetFontColor(Resources.GetColor(ThemeBrickWallTxtClrId));
			arrayOfThemes[15].SetLeftMargin(40);
			arrayOfThemes[15].SetTopMargin(40);
			arrayOfThemes[15].SetRightMargin(40);
			arrayOfThemes[15].SetBottomMargin(40);

			arrayOfThemes[16] = new TipTileTheme();
			arrayOfThemes[16].SetRenderingMode(3);
			arrayOfThemes[16].SetDisplayText("Red Leather");
			arrayOfThemes[16].SetThinBackgroundDrawable(ThemeRedLeatherResId);
			arrayOfThemes[16].SetFontColor(Resources.GetColor(ThemeRedLeatherTxtClrId));
			arrayOfThemes[16].SetLeftMargin(40);
			arrayOfThemes[16].SetTopMargin(40);
			arrayOfThemes[16].SetRightMargin(40);
			arrayOfThemes[16].SetBottomMargin(40);
		}

		/// <summary>
		/// Public hooks that show and hide Done as the keyboard appears and disappears. EtMessage
		/// receives this activity as its Screen in Init.
		/// </summary>
		public void OnKeypadUp()
		{
			BtnDone.Visibility = ViewStates.Visible;
		}

		public void OnKeypadDown()
		{
			// Moving focus to the outer layout takes it away from the message field.
			OuterLayout.RequestFocus();
			BtnDone.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Deletes both temporary images every time the activity stops, including when it only goes
		/// to the background. The next render recreates tmpBitmap.
		/// </summary>
		protected override void OnStop()
		{


			base.OnStop();

			if (!String.IsNullOrEmpty(tmpBitmap))
			{
				if (File.Exists(tmpBitmap))
				{
					File.Delete(tmpBitmap);
				}
			}

			if (!String.IsNullOrEmpty(tempImagePath))
			{
				if (File.Exists(tempImagePath))
				{
					File.Delete(tempImagePath);
				}
			}

		}

		/// <summary>
		/// Renders the prefix plus message with the selected theme into tmpBitmap, then shows it in
		/// the dialog's preview. It returns false only when rendering fails, and every caller then
		/// dismisses the dialog.
		/// </summary>
		async Task<bool> ShowProgressAsync()
		{

			PbPreviewProgress.Visibility = ViewStates.Visible;
			PbPreviewProgress.BringToFront();

			ControlsDisabled();

			string msg = EtMessage.Text;

			if (!string.IsNullOrEmpty(watermarkText))
			{
				msg = watermarkText + msg;
			}

			// The rendering runs synchronously on the calling thread. Only the decoding steps
			// below are awaited.
			if (CreateTipTileImageWithText(tmpBitmap, msg, WatermarkChecked, arrayOfThemes[selectedThemeIndex]))
			{

				// Decodes the rendered file, writes a quality-80 copy to tempImagePath, and
				// releases the native pixels with Recycle before Dispose.
				Bitmap bmp = await Imaging.DecodeBitmapAsync(tmpBitmap);

				if (bmp != null)
				{
					Imaging.CompressBitmapToFileEx(bmp, tempImagePath, Bitmap.CompressFormat.Jpeg, 80);

					bmp.Recycle();
					bmp.Dispose();
				}


				// The dialog can be dismissed during the awaits above, which nulls DlgOuterView.
				// This check then skips the preview views.
				if (DlgOuterView != null)
				{
					// The preview shows the quality-70 render in tmpBitmap, not the recompressed
					// copy.
					ImgPreview.SetImageBitmap(await BitmapFactory.DecodeFileAsync(tmpBitmap));
					ImgPreview.Visibility = ViewStates.Visible;
					PbPreviewProgress.Visibility = ViewStates.Invisible;
				}


				ControlsEnabled();

				return true;
			}
			else
			{
				Toast.MakeText(this, "Could not create the message image.", ToastLength.Short).Show();

				ControlsEnabled();

				return false;
			}

		}

		/// <summary>
		/// Makes two requests in order. First it gets a session key, then it sends msgType "2" with
		/// the text. Each failure shows its status code and leaves the activity open so the user
		/// can retry.
		/// </summary>
		async Task<bool> SendTextMessageAsync()
		{
			PxtDroidCore.Application appStart = (PxtDroidCore.Application)Application;
			ApplicationState appState = appStart.MainAppState;

			PxtDroidCore.ProgressIndicator progress = new PxtDroidCore.ProgressIndicator(this, 1, false, false, true, null);
			progress.Show("Initializing Messaging Service...");

			InitPublicMsg initPublicMsg = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion);
			await initPublicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			if (initPublicMsg.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
			{
				// The progress indicator is cancelled before the toast so it does not stay over
				// the screen after the early return.
				progress.Cancel();
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", initPublicMsg.ResultCode), ToastLength.Long).Show();
				return false;
			}

			progress.ResetMessage("Uploading Message...");


			// The session key from the first response is formatted into Consts.SessionKey, passed
			// through Utils.EncryptSessionString, and sent as the message header.
			string tmpSessionString = string.Format(Consts.SessionKey, initPublicMsg.Out.sessionkey);


			SendPublicMsg sendPublicMsg = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion);
			sendPublicMsg.In.msgHeader = Utils.EncryptSessionString(tmpSessionString);
			sendPublicMsg.In.msgType = "2";

			string msg = EtMessage.Text;

			if (!string.IsNullOrEmpty(watermarkText))
			{
				msg = watermarkText + msg;
			}

			// The text is UTF-8 encoded and then Base64 encoded. For example, "Hi" becomes the
			// bytes 0x48 0x69, which encode to "SGk=".
			sendPublicMsg.In.msgTextB64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(msg));

			await sendPublicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			progress.Cancel();


			if (sendPublicMsg.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
			{
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", sendPublicMsg.ResultCode), ToastLength.Long).Show();
				return false;
			}

			// The toast uses the application context because Finish closes this activity right
			// after.
			Toast.MakeText(this.Application, "Sent", ToastLength.Short).Show();

			this.Finish();

			return true;
		}

		/// <summary>
		/// Sizes the canvas and font from the text, lays the text out with StaticLayout, paints the
		/// theme background, draws the text, and saves a quality-70 JPEG to imagePath. It returns
		/// the compression result, and false when no bitmap could be created.
		/// </summary>
		bool CreateTipTileImageWithText(string imagePath, string text, bool isWatermarked, TipTileTheme theme)
		{
			int textLength = text.Length;

			// Counts the "\n" line breaks; each break adds 1 to the count.
			int numOfLineBreaks = text.Length - text.Replace("\n", string.Empty).Length;

			// Each threshold crossed adds 100 px of width and takes 4 off the font size. For
			// example, 250 characters with 3 breaks crosses the first two, giving width 600 and
			// size 32. The maximum is width 800 with size 24.
			int txtWidth = 400;
			int txtSize = 40;

			if (textLength > 100 || numOfLineBreaks > 5) { txtWidth += 100; txtSize -= 4; }
			if (textLength > 200 || numOfLineBreaks > 10) { txtWidth += 100; txtSize -= 4; }
			if (textLength > 300 || numOfLineBreaks > 15) { txtWidth += 100; txtSize -= 4; }
			if (textLength > 400 || numOfLineBreaks > 20) { txtWidth += 100; txtSize -= 4; }

			bool statusOk = false;


			Bitmap bitmap = null;

			Bitmap wtrMarkImage = null;

			using (TextPaint paint = new TextPaint())
			{
				paint.Color = theme.GetFontColor();
				paint.TextSize = txtSize;
				// The paint stays left-aligned because placement within the layout width comes
				// from the StaticLayout alignment below.
				paint.TextAlign = Paint.Align.Left;
				paint.AntiAlias = true;



				Android.Text.Layout.Alignment textAlignment;

				// Null or "left" fall through to AlignNormal. AlignOpposite places left-to-right
				// text against the right edge.
				if (textGravity == "center_horizontal") { textAlignment = Android.Text.Layout.Alignment.AlignCenter; }
				else if (textGravity == "right") { textAlignment = Android.Text.Layout.Alignment.AlignOpposite; }
				else { textAlignment = Android.Text.Layout.Alignment.AlignNormal; }

				// Text wraps within the width left after the theme's horizontal margin. Line
				// spacing uses multiplier 1 plus 5 px per line, with font padding included.
				var mFullTextLayout = new StaticLayout(text, paint, txtWidth - theme.GetHorizontalMargin(), textAlignment, 1f, 5f, true);

				// Only the height depends on the content. More wrapped lines give a taller bitmap,
				// while the width stays at txtWidth.
				int bmpHeight = mFullTextLayout.Height + theme.GetVerticalMargin();

				bitmap = Bitmap.CreateBitmap(txtWidth, bmpHeight, Bitmap.Config.Argb8888);
				if (bitmap != null)
				{
					using (Canvas canvas = new Canvas(bitmap))
					{

						// 160 is Android's baseline density, so the canvas treats sizes as
						// unscaled pixels whatever the device density.
						canvas.Density = 160;

						if (theme.GetRenderingMode() == 2)
						{
							canvas.DrawColor(theme.GetBackgroundColor());
						}
						else if (theme.GetRenderingMode() == 1)
						{
							// Mode 1 casts the drawable to NinePatchDrawable, so the theme's
							// resource must be a nine-patch or the cast throws. The nine-patch
							// stretches to the full bitmap size.
							using (NinePatchDrawable patchDrawable = (NinePatchDrawable)Resources.GetDrawable(theme.GetThinBackgroundDrawable()))
							{
								patchDrawable.SetBounds(0, 0, txtWidth, bmpHeight);
								patchDrawable.Draw(canvas);
							}
						}
						else if (theme.GetRenderingMode() == 3)
						{
							canvas.DrawColor(TipTileBorderColor);

							using (BitmapDrawable backgroundDrawable = (BitmapDrawable)Resources.GetDrawable(theme.GetThinBackgroundDrawable()))
							{
								// The 7 px inset leaves a frame of TipTileBorderColor. For a
								// 400-wide bitmap, the texture covers x from 7 to 393.
								backgroundDrawable.SetBounds(7, 7, txtWidth - 7, bmpHeight - 7);
								// Repeat tiling lets a small texture fill a bitmap of any size.
								backgroundDrawable.SetTileModeXY(Shader.TileMode.Repeat, Shader.TileMode.Repeat);
								backgroundDrawable.Draw(canvas);
							}
						}

						// Shifts the origin to the text margins. Everything drawn afterwards,
						// including the watermark, is offset by this amount.
						canvas.Translate(theme.GetTextLeftMargin(), theme.GetTextTopMargin());

						mFullTextLayout.Draw(canvas);

						if (wtrMarkImage != null)
						{

							wtrMarkImage.Density = 160;

							using (Paint wmPaint = new Paint())
							{
								wmPaint.Alpha = watermarkAlpha;

								// Centres the image inside the area left after the margins. For
								// example, with width 400, horizontal margin 80 and a 100 px
								// image, the left offset is (400 - 80 - 100) / 2 = 110.
								float wmLeftMargin = (txtWidth - theme.GetHorizontalMargin() - wtrMarkImage.Width) / (float)2;
								float wmTopMargin = (bmpHeight - theme.GetVerticalMargin() - wtrMarkImage.Height) / (float)2;

								canvas.DrawBitmap(wtrMarkImage, wmLeftMargin, wmTopMargin, wmPaint);
							}
						}

						// The method's result depends only on this compression. The cleanup below
						// runs either way.
						statusOk = Imaging.CompressBitmapToFileEx(bitmap, imagePath, Bitmap.CompressFormat.Jpeg, 70);

					}
				}



				// The bitmap and layout are released only after the canvas's using block has
				// closed.
				if (bitmap != null) { bitmap.Dispose(); }


				if (wtrMarkImage != null) { wtrMarkImage.Dispose(); }


				mFullTextLayout.Dispose();

			}
			return statusOk;
		}

		/// <summary>
		/// Checks the size, uploads the image bytes to get a resource name, gets a session key,
		/// then sends msgType "3" referencing that resource with an empty text body. Every step
		/// aborts with a toast on failure, and the files are deleted only after success.
		/// </summary>
		async Task<bool> UploadImageFile(string imgFileName, string imgFilePath)
		{
			FileInfo fInfo = new FileInfo(imgFilePath);

			// The limit is 5242880 bytes (5 × 1024 × 1024). It is checked before any network call
			// or progress indicator.
			if (fInfo.Length > 5242880L)
			{
				Toast.MakeText(this, "File Size Limit Exceeded.", ToastLength.Long).Show();
				return false;
			}

			PxtDroidCore.Application appStart = (PxtDroidCore.Application)Application;
			ApplicationState appState = appStart.MainAppState;

			PxtDroidCore.ProgressIndicator progress = new PxtDroidCore.ProgressIndicator(this, 1, false, false, true, null);
			progress.Show("Preparing Message...");

			CreateMsgResource createMsgResource = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion);

			// The whole file is read into memory and Base64-encoded, which grows it by about a
			// third.
			createMsgResource.In.b64Data = Convert.ToBase64String(File.ReadAllBytes(imgFilePath));

			await createMsgResource.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);


			if (createMsgResource.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
			{
				progress.Cancel();
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", createMsgResource.ResultCode), ToastLength.Long).Show();
				return false;
			}

			// An OK status with no resource name is still a failure, because the send step needs
			// that name as msgResId.
			if (string.IsNullOrEmpty(createMsgResource.Out.postresname))
			{
				progress.Cancel();
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", createMsgResource.ResultCode), ToastLength.Long).Show();
				return false;
			}

			progress.ResetMessage("Initializing Messaging Service...");

			InitPublicMsg initPublicMsg = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion);
			await initPublicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			if (initPublicMsg.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
			{
				progress.Cancel();
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", initPublicMsg.ResultCode), ToastLength.Long).Show();
				return false;
			}

			progress.ResetMessage("Uploading Message...");


			string tmpSessionString = string.Format(Consts.SessionKey, initPublicMsg.Out.sessionkey);

			SendPublicMsg sendPublicMsg = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion);
			sendPublicMsg.In.msgHeader = Utils.EncryptSessionString(tmpSessionString);
			sendPublicMsg.In.msgType = "3";
			sendPublicMsg.In.msgResId = createMsgResource.Out.postresname;
			sendPublicMsg.In.msgResName = imgFileName;
			// The size goes out as a readable string built by Utils.GetFileSizeInWord from the
			// length measured before upload.
			sendPublicMsg.In.msgResSize = Utils.GetFileSizeInWord(fInfo.Length);
			sendPublicMsg.In.msgTextB64 = "";

			await sendPublicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

			progress.Cancel();

			if (sendPublicMsg.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
			{
				Toast.MakeText(this, string.Format("Something went wrong! Error Code {0}", sendPublicMsg.ResultCode), ToastLength.Long).Show();
				return false;
			}

			// These deletes happen only after a successful send. After a failed send the files
			// remain until OnStop.
			if (File.Exists(imgFilePath))
			{
				File.Delete(imgFilePath);
			}


			if (File.Exists(tempImagePath))
			{
				File.Delete(tempImagePath);
			}

			Toast.MakeText(this.Application, "Sent", ToastLength.Short).Show();

			this.Finish();

			return true;
		}

		/// <summary>
		/// Updates the counter on every change and switches state only when crossing the
		/// 5000-character limit, using BtnSendAsText.Enabled as the current state. For example,
		/// 5001 characters turns the counters red and disables both send buttons, and going back to
		/// 5000 restores them.
		/// </summary>
		void EtMessage_TextChanged(object sender, TextChangedEventArgs e)
		{
			TvChar.Text = EtMessage.Text.Length.ToString();

			if (EtMessage.Text.Length > 5000)
			{
				if (BtnSendAsText.Enabled)
				{
					TvChar.SetTextColor(Color.Red);
					TvTotal.SetTextColor(Color.Red);
					BtnSendAsText.Enabled = false;
					BtnSendAsImage.Enabled = false;
				}
			}
			else if (!BtnSendAsText.Enabled)
			{
				TvChar.SetTextColor(Color.Gray);
				TvTotal.SetTextColor(Color.Gray);
				BtnSendAsText.Enabled = true;
				BtnSendAsImage.Enabled = true;
			}


		}

		void BtnDone_Click(object sender, EventArgs e)
		{

			InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
			// Hides the keyboard and moves focus away, matching what OnKeypadDown does.
			imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
			OuterLayout.RequestFocus();

			BtnDone.Visibility = ViewStates.Gone;

		}

		void BtnSendAsText_Click(object sender, EventArgs e)
		{

			// Whitespace-only text is ignored without any message.
			if (String.IsNullOrEmpty(EtMessage.Text.Trim()))
			{
				return;
			}


			InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);


			DlgPrompt = new SimpleAlertDialog(this, this.SimpleAlertDlgThemeId, string.Empty, "Please confirm that you want to send this message. ", null);

			DlgPrompt.SetPositiveButton("Ok", OkToSend_Click);

			DlgPrompt.SetNegativeButton("Cancel", CancelToSend_Click);

			DlgPrompt.Display(true, null);

		}

		async void OkToSend_Click(object sender, DialogClickEventArgs e)
		{
			// The reference is cleared before the awaited send. Nothing in the text path calls
			// Dismiss on it afterwards.
			DlgPrompt = null;

			await SendTextMessageAsync();
		}


		void CancelToSend_Click(object sender, DialogClickEventArgs e)
		{
			DlgPrompt = null;
		}

		/// <summary>
		/// Builds the image confirm dialog around an inflated custom view. The view holds the
		/// preview, the watermark controls, the style spinner and the alignment buttons.
		/// OnDlgDismiss runs when the dialog closes.
		/// </summary>
		void BtnSendAsImage_Click(object sender, EventArgs e)
		{
			if (String.IsNullOrEmpty(EtMessage.Text.Trim()))
			{
				return;
			}

			InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);

			imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);


			DlgPrompt = new SimpleAlertDialog(this, this.SimpleAlertDlgThemeId, string.Empty, "Please confirm that you want to send this message as image. ", OnDlgDismiss);



			DlgPrompt.SetPositiveButton("Ok", OkToSend_ImgClick);

			DlgPrompt.SetNegativeButton("Cancel", CancelToSend_ImgClick);


			LayoutInflater li = LayoutInflater.From(this);
			DlgOuterView = li.Inflate(PromptViewResId, null);

			PbPreviewProgress = DlgOuterView.FindViewById<ProgressBar>(PbProgressResId);
			PbPreviewProgress.Visibility = ViewStates.Visible;

			ImgPreview = DlgOuterView.FindViewById<ImageView>(PreviewImageResId);
			ImgPreview.Visibility = ViewStates.Invisible;

			// The preview is 30% of the screen width, clamped to between 100 and 400 px. For
			// example, 1080 px gives 324, 2000 px gives 400, and 300 px gives 100.
			int previewwidth = (30 * baseScreenWidth) / 100;
			if (previewwidth < 100) { previewwidth = 100; }
			if (previewwidth > 400) { previewwidth = 400; }

			ImgPreview.LayoutParameters = new FrameLayout.LayoutParams(previewwidth, previewwidth);


			ChkWatermark = DlgOuterView.FindViewById<CheckBox>(ChkWatermarkResId);
			// A chained assignment: Checked, WatermarkChecked and Enabled all take the value of
			// ShowWatermarkOption.
			this.ChkWatermark.Enabled = WatermarkChecked = this.ChkWatermark.Checked = this.ShowWatermarkOption;

			WatermarkSeekBar = DlgOuterView.FindViewById<SeekBar>(SbWatermarkResId);


			// Restores the last alpha used in this activity so the seek bar matches the next
			// render.
			this.WatermarkSeekBar.Progress = this.watermarkAlpha;


			// Change handlers are attached only when the watermark option is available.
			if (this.ChkWatermark.Enabled)
			{
				this.ChkWatermark.CheckedChange += ChkWatermark_CheckedChange;
				this.WatermarkSeekBar.StopTrackingTouch += WatermarkSeekBar_StopTrackingTouch;
			}
			else
			{
				this.ChkWatermark.Clickable = false;

				this.WatermarkSeekBar.Enabled = false;
				this.WatermarkSeekBar.Clickable = false;

				this.WatermarkLinearLayout = DlgOuterView.FindViewById<LinearLayout>(LlWatermarkResId);
				this.WatermarkLinearLayout.Visibility = ViewStates.Gone;
				this.WatermarkLinearLayout.Clickable = true;
				this.WatermarkLinearLayout.Click += delegate
				{
					Toast toast;

					toast = Toast.MakeText(this, "Watermark option is not available at this moment. Would you like to send the message as image?", ToastLength.Short);
					toast.SetGravity(GravityFlags.Center, 0, 0);
					toast.Show();

				};
			}

			this.StylesSpinner = DlgOuterView.FindViewById<Spinner>(SpinnerResId);

			// The spinner entries come from a string-array resource. Each entry's position is used
			// as the theme index.
			this.SpinnerAdapter = ArrayAdapter.CreateFromResource(this, AdapterDataResId,
			AdapterViewResId);

			this.SpinnerAdapter.SetDropDownViewResource(global::Android.Resource.Layout.SimpleSpinnerDropDownItem);
			this.StylesSpinner.Adapter = this.SpinnerAdapter;

			selectedThemeIndex = 1;
			// The saved value is a theme display name. It only counts when it matches one of the
			// arrayOfThemes entries exactly.
			string lastPreviewMode = PxtDroidCore.PlatformUtils.GetStringPreference(AppPrefs, "LastSelectedOption", string.Empty);

			if (!String.IsNullOrEmpty(lastPreviewMode))
			{
				for (int i = 0; i < arrayOfThemes.Length; i++)
				{
					if (arrayOfThemes[i].GetDisplayText() == lastPreviewMode)
					{
						selectedThemeIndex = i;
						break;
					}
				}
			}

			this.StylesSpinner.SetSelection(selectedThemeIndex);



			// The handler is attached after SetSelection, so that SetSelection call does not pass
			// through this handler.
			this.StylesSpinner.ItemSelected += StylesSpinner_ItemSelected;

			BtnTextLeft = DlgOuterView.FindViewById<ImageButton>(LeftBtnResId);
			// The left button starts tinted, matching the left alignment used while textGravity is
			// null.
			BtnTextLeft.SetColorFilter(this.BtnColor);
			BtnTextLeft.Click += BtnTextLeft_Click;
			BtnTextCenter = DlgOuterView.FindViewById<ImageButton>(CenterBtnResId);

			BtnTextCenter.Click += BtnTextCenter_Click;

			BtnTextRight = DlgOuterView.FindViewById<ImageButton>(RightBtnResId);
			BtnTextRight.Click += BtnTextRight_Click;
			DlgPrompt.Display(true, DlgOuterView);

		}

		/// <summary>
		/// Records the chosen theme and re-renders the preview. A failed render closes the dialog.
		/// </summary>
		async void StylesSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			selectedThemeIndex = e.Position;

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}
		}

		async void BtnTextLeft_Click(object sender, EventArgs e)
		{
			// Each alignment handler tints only its own button, clears the other two and
			// re-renders the preview.
			textGravity = "left";


			BtnTextLeft.SetColorFilter(this.BtnColor);

			BtnTextCenter.SetColorFilter(null);


			BtnTextRight.SetColorFilter(null);

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}

		}

		async void BtnTextCenter_Click(object sender, EventArgs e)
		{
			textGravity = "center_horizontal";


			BtnTextCenter.SetColorFilter(this.BtnColor);
			BtnTextLeft.SetColorFilter(null);
			BtnTextRight.SetColorFilter(null);

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}

		}

		async void BtnTextRight_Click(object sender, EventArgs e)
		{
			textGravity = "right";


			BtnTextRight.SetColorFilter(this.BtnColor);
			BtnTextLeft.SetColorFilter(null);
			BtnTextCenter.SetColorFilter(null);

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}

		}

		/// <summary>
		/// Clearing both references makes a render that finishes later skip the dialog views.
		/// </summary>
		void OnDlgDismiss()
		{
			DlgPrompt = null;

			DlgOuterView = null;
		}

		async void ChkWatermark_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			this.WatermarkChecked = e.IsChecked;

			// The seek bar is usable only while the watermark is checked.
			this.WatermarkSeekBar.Enabled = this.WatermarkChecked;

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}
		}

		async void WatermarkSeekBar_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e)
		{
			// The alpha is read only when the user releases the seek bar, so dragging does not
			// trigger a render at every step.
			this.watermarkAlpha = e.SeekBar.Progress;

			if (!(await ShowProgressAsync()))
			{
				DlgPrompt.Dismiss();
			}
		}

		/// <summary>
		/// Saves the chosen theme and, if the watermark is checked, the alpha. It then uploads the
		/// last rendered tmpBitmap under the tmpAppend name.
		/// </summary>
		async void OkToSend_ImgClick(object sender, DialogClickEventArgs e)
		{
			DlgPrompt = null;
			DlgOuterView = null;

			// The next image dialog matches this stored display name to restore the same style.
			PxtDroidCore.PlatformUtils.SetStringPreference(AppPrefs, "LastSelectedOption", arrayOfThemes[selectedThemeIndex].GetDisplayText());


			if (this.WatermarkChecked)
			{
				PxtDroidCore.PlatformUtils.SetIntPreference(AppPrefs, "WatermarkValue", this.watermarkAlpha);
			}

			await UploadImageFile(tmpAppend, tmpBitmap);
		}

		void CancelToSend_ImgClick(object sender, DialogClickEventArgs e)
		{
			OnDlgDismiss();
		}


	}
}
