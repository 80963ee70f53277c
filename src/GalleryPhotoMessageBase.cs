/*
 * Lets the user pick one image from the device gallery and publishes it, with optional text taken
 * from the launching intent, through three web requests. Init reads the temp storage path and
 * starts the permission check. A granted or unneeded permission opens the system chooser, and a
 * denial finishes the activity. OnActivityResult copies the picked file into temp storage,
 * compresses it, writes a thumbnail and shows a confirmation dialog containing that thumbnail.
 * Confirming runs CreateMsgResAndPost, which uploads the image, obtains a session key and sends
 * the message; declining deletes the temp files and finishes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using Java.IO;
using System;

namespace AppLib
{
    public class GalleryPhotoMessageBase : PxtDroidCore.Activity
    {
        /// <summary>
        /// Cleared just before the chooser is launched and set again by OnResume. After image
        /// processing, OnActivityResult shows the confirmation dialog only when this is true;
        /// otherwise it finishes the activity.
        /// </summary>
        private bool _isOnResumeCompleted;
        public bool IsOnResumeCompleted { get => _isOnResumeCompleted; set => _isOnResumeCompleted = value; }

        private string _tmpStoragePath;
        public string TempStoragePath { get => _tmpStoragePath; set => _tmpStoragePath = value; }

        /// <summary>
        /// Request code passed to RequestPermissions and matched in OnRequestPermissionsResult. It
        /// shares the value 1 with PERMISSION_ALREADY_EXIT, but the two are used in separate
        /// places.
        /// </summary>
        public const int PERM_READ_GALLERY_DATA = 1;
        /// <summary>
        /// Status values passed to OnReadGalleryDataPermission. The first three all open the
        /// chooser, while PERMISSION_DENIED or any other value finishes the activity.
        /// </summary>
        public const int PERMISSION_NOT_NEEDED = 0; //  Permission is not needed for the current os version
        public const int PERMISSION_ALREADY_EXIT = 1; //  Permission already exists before it is requested
        public const int PERMISSION_GRANTED = 2; //  Permission is granted because it is requested
        public const int PERMISSION_DENIED = 3; //  Permission is denied because it is requested

        /// <summary>
        /// Set when the confirmation dialog is shown and cleared by either of its buttons, so
        /// OnStop only dismisses a dialog that is still open.
        /// </summary>
        private PxtDroidCore.SimpleAlertDialog _simpleAlert = null;

        private int _postPromptResId;
        public int ImagePostPromptResId { get => _postPromptResId; set => _postPromptResId = value; }

        private int _imgPromptResId;
        public int ImgPromptResId { get => _imgPromptResId; set => _imgPromptResId = value; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The extra, keyed by the string from AppLibStr, carries Base64 of UTF-8 text and
            // becomes _postMsg, the text sent with the image. When the extra is missing or fails
            // to decode, _postMsg keeps its initial value.
            var txt = this.Intent.GetStringExtra(AppLibStr.GetString(AppLibStrResId.ext_path));
            if (!string.IsNullOrEmpty(txt))
            {
                try
                {
                    _postMsg = Encoding.UTF8.GetString(Convert.FromBase64String(txt));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Must run before a pick completes, because OnActivityResult combines TempStoragePath with
        /// the new file names. The permission check it starts is what opens the chooser.
        /// </summary>
        public void Init()
        {
            var app = (PxtDroidCore.Application)Application;
            TempStoragePath = app.MainAppState.TempStoragePath;

            CheckReadGalleryDataPermission();
        }

        protected override void OnResume()
        {
            base.OnResume();
            IsOnResumeCompleted = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            // The alert is dismissed when the activity finishes, so it does not outlive the window;
            // an activity that only stops keeps it, and it shows again when the user returns.
            if (_simpleAlert != null && IsFinishing)
                _simpleAlert.Dismiss();
        }

        public void CheckReadGalleryDataPermission()
        {
            // Runtime permission requests exist from API 23 (M) on, so on older versions the
            // chooser opens directly with PERMISSION_NOT_NEEDED.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // When the permission is not yet granted, the system prompt is shown and the
                // answer arrives in OnRequestPermissionsResult with request code
                // PERM_READ_GALLERY_DATA.
                if (CheckSelfPermission("android.permission.READ_EXTERNAL_STORAGE") ==
                    Permission.Granted)
                {
                    OnReadGalleryDataPermission(PERMISSION_ALREADY_EXIT);
                }                    
                else
                    RequestPermissions(new string[] { "android.permission.READ_EXTERNAL_STORAGE" }, PERM_READ_GALLERY_DATA);
            }
            else
                OnReadGalleryDataPermission(PERMISSION_NOT_NEEDED);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == PERM_READ_GALLERY_DATA)
            {
                // An empty grantResults array counts as a denial, so the activity finishes.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    Toast.MakeText(Application, "允许访问相册权限被允许", ToastLength.Short).Show();
                    OnReadGalleryDataPermission(PERMISSION_GRANTED);
                }
                else
                {
                    Toast.MakeText(Application, "拒绝访问相册权限被拒绝", ToastLength.Short).Show();
                    OnReadGalleryDataPermission(PERMISSION_DENIED);
                }
            }
        }

        public void OnReadGalleryDataPermission(int status)
        {
            switch (status)
            {
                case PERMISSION_NOT_NEEDED:
                case PERMISSION_ALREADY_EXIT:
                case PERMISSION_GRANTED:
                    // Cleared so that OnActivityResult can tell whether OnResume has run again
                    // after the chooser returns.
                    this.IsOnResumeCompleted = false;
                    var intent = new Intent();
                    intent.SetType("image/*");
                    intent.SetAction(Intent.ActionGetContent);
                    // Request code 2 is the one OnActivityResult checks, and SetType limits the
                    // chooser to image MIME types.
                    StartActivityForResult(Intent.CreateChooser(intent, "选择图片"), 2);
                    break;
                case PERMISSION_DENIED:
                default:
                    Finish();
                    break;
            }
        }

        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Starts true so that every branch that does not show the dialog ends the activity,
            // including other request codes, cancelled picks and rejected files.
            bool finish = true;

            if (requestCode == 2)
            {
                if (resultCode == Result.Ok && null != data && null != data.Data)
                {
                    // The content URI is resolved to a file path. An empty result and a path that
                    // does not exist both show the same toast and then finish.
                    var dataPath = PxtDroidCore.FileUtils.GetAbsoluteFilePathFromUri(data.Data, this);
                    if (!string.IsNullOrEmpty(dataPath))
                    {
                        if (System.IO.File.Exists(dataPath))
                        {
                            var filename = System.IO.Path.GetFileName(dataPath);
                            var ext = "";
                            // The extension is taken from the last dot and lower-cased, so
                            // "a.b.JPG" gives ".jpg" and is accepted, while a name with no dot
                            // gives an empty extension and is rejected.
                            var pos = filename.LastIndexOf('.');
                            if(pos != -1)
                                ext = filename.Substring(pos).Trim().ToLower();

                            if(ext == ".jpg" || ext == ".png" || ext == ".jpeg" || ext == ".bmp")
                            {
                                var dstImgFilePath = "";
                                var dstImgFileName = "";
                                var dstTnImgFilePath = "";
                                Bitmap tnBmp = null;

                                // Both file names share this UTC timestamp: with ext ".png" the
                                // copy is <stamp>.png and the thumbnail is <stamp>_tn.png, and the
                                // thumbnail is encoded as JPEG at quality 80.
                                var timeStamp = DateTime.UtcNow.ToString("yyyyMMdd_hhmmssfff");
                                dstImgFileName = timeStamp + ext;
                                dstImgFilePath = System.IO.Path.Combine(TempStoragePath, dstImgFileName);

                                // Working on a copy leaves the picked original untouched, so later
                                // compression and deletion only affect files in TempStoragePath.
                                PxtDroidCore.FileUtils.CopyFile(dataPath, dstImgFilePath, true, false, true);

                                var progress_ind = new PxtDroidCore.StrictProgressIndicator(this);

                                progress_ind.Show("正在处理图片......");

                                // Compression runs on a thread-pool thread so the UI thread can
                                // keep drawing the progress indicator; the await resumes on the UI
                                // thread before the thumbnail step.
                                await Task.Run(() =>
                                {
                                    Imaging.CompressImageEx(dstImgFilePath);
                                });

                                var tn_name = timeStamp + "_tn" + ext;
                                dstTnImgFilePath = System.IO.Path.Combine(TempStoragePath, tn_name);

                                // The thumbnail is decoded from the compressed copy, not the
                                // original. If decoding returns null, no thumbnail file is written
                                // and the dialog shows no bitmap.
                                tnBmp = await Imaging.DecodeBitmapAsync(dstImgFilePath);

                                if (tnBmp != null)
                                    Imaging.CompressBitmapToFileEx(tnBmp, dstTnImgFilePath, Bitmap.CompressFormat.Jpeg, 80);

                                progress_ind.Cancel();

                                // The dialog is shown only when OnResume has run since the chooser
                                // launched; otherwise finish stays true and the activity ends
                                // here.
                                if (IsOnResumeCompleted)
                                {
                                    this._simpleAlert = new PxtDroidCore.SimpleAlertDialog(this, -1, -1, "");
                                    // Confirm hands the three file names to CreateMsgResAndPost,
                                    // which is async void and not awaited, so the bitmap is
                                    // disposed as soon as that method returns or reaches its first
                                    // await.
                                    _simpleAlert.SetPositiveButton("确认", (object sender, DialogClickEventArgs arg) =>
                                    {
                                        CreateMsgResAndPost(this, dstImgFileName, dstImgFilePath, dstTnImgFilePath);
                                        tnBmp?.Dispose();
                                        this._simpleAlert = null;
                                    });

                                    // Discard checks for each temp file before deleting it, since
                                    // the thumbnail may never have been written, and then finishes
                                    // the activity.
                                    _simpleAlert.SetNegativeButton("放弃", (object sender, DialogClickEventArgs arg) =>
                                    {
                                        if (System.IO.File.Exists(dstImgFilePath))
                                        {
                                            System.IO.File.Delete(dstImgFilePath);
                                        }
                                        if (System.IO.File.Exists(dstTnImgFilePath))
                                        {
                                            System.IO.File.Delete(dstTnImgFilePath);
                                        }
                                        tnBmp?.Dispose();
                                        this._simpleAlert = null;
                                        this.Finish();
                                    });

                                    // The layout ImagePostPromptResId is inflated without a parent
                                    // and must contain an ImageView with id ImgPromptResId, which
                                    // receives the thumbnail.
                                    var view = LayoutInflater.From(this).Inflate(ImagePostPromptResId, null);
                                    view.FindViewById<ImageView>(ImgPromptResId).SetImageBitmap(tnBmp);
                                    _simpleAlert.Display(false, view);

                                    // Cleared so the activity stays open until one of the dialog
                                    // buttons is pressed.
                                    finish = false;
                                }
                            }
                            else
                                Toast.MakeText(Application, "只支持扩展名是 .jpg/.png/.jpeg/.bmp 的图片文件", ToastLength.Short).Show();
                        }
                        else
                            Toast.MakeText(Application, "文件不存在", ToastLength.Short).Show();
                    }
                    else
                        Toast.MakeText(Application, "文件不存在", ToastLength.Short).Show();
                }
            }

            if (finish)
                Finish();
        }

        private string _postMsg = "";
        /// <summary>
        /// Runs after the user confirms. Its three requests run in order with the same ExecuteAsync
        /// arguments, and each failure removes both temp files, shows the result code and finishes
        /// the activity.
        /// </summary>
        async void CreateMsgResAndPost(PxtDroidCore.Activity activity, string imgFileName, string imgFilePath, string tnImgFilePath)
        {
            // The 5 MB limit is checked after compression, so it applies to the compressed copy,
            // not the picked original. Both temp files are removed and the picker opens again.
            FileInfo imgFileInfo = new FileInfo(imgFilePath);
            // 5 * 1024 * 1024 is 5,242,880 bytes, so a file of exactly that size passes and one
            // byte more is rejected.
            if (imgFileInfo.Length > 5 * 1024 * 1024)
            {
                Toast.MakeText(Application, "文件的大小大于5M字节，请重新选择文件", ToastLength.Long).Show();
                System.IO.File.Delete(imgFilePath);
                System.IO.File.Delete(tnImgFilePath);
                // Restarting the permission check reopens the chooser, which keeps the activity
                // and its _postMsg for the next pick.
                CheckReadGalleryDataPermission();
                return;
            }

            var app = (PxtDroidCore.Application)Application;
            var appState = app.MainAppState;

            var progress_ind = new PxtDroidCore.ProgressIndicator(this, 1, false, false, true, null);
            progress_ind.Show("正在创建资源......");

            var createMsgRes = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion);
            // The whole compressed file is read into memory and sent as Base64, so the request
            // body is about four thirds of the file size.
            createMsgRes.In.b64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(imgFilePath));

            await createMsgRes.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            if (createMsgRes.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                progress_ind.Cancel();
                Toast.MakeText(this, string.Format("网络访问失败({0})，稍后再试。", createMsgRes.ResultCode), ToastLength.Long).Show();
                System.IO.File.Delete(imgFilePath);
                System.IO.File.Delete(tnImgFilePath);
                Finish();
                return;
            }

            // An OK result without a resource name is also treated as a failure, since that name
            // becomes msgResId in the final send.
            if (string.IsNullOrEmpty(createMsgRes.Out.postresname))
            {
                progress_ind.Cancel();
                Toast.MakeText(this, string.Format("网络访问失败({0})，稍后再试。", createMsgRes.ResultCode), ToastLength.Long).Show();
                System.IO.File.Delete(imgFilePath);
                System.IO.File.Delete(tnImgFilePath);
                Finish();
                return;
            }

            progress_ind.ResetMessage("正在准备消息要点......");

            // Nothing is set on this request's input; its output supplies the session key placed
            // in the message header.
            var imgMsgInfo = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion);

            await imgMsgInfo.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            if (imgMsgInfo.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                progress_ind.Cancel();
                Toast.MakeText(this, string.Format("网络访问失败({0})，稍后再试。", imgMsgInfo.ResultCode), ToastLength.Long).Show();
                System.IO.File.Delete(imgFilePath);
                System.IO.File.Delete(tnImgFilePath);
                Finish();
                return;
            }

            progress_ind.ResetMessage("正在发布图片到所有......");

            var postPic = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion);

            // The session key is inserted into this fixed header format, and the result is
            // encrypted by Utils.EncryptSessionString before sending.
            var rawMsgHeader = string.Format("1|0,{0}|3", imgMsgInfo.Out.sessionkey);

            postPic.In.msgHeader = Utils.EncryptSessionString(rawMsgHeader);
            postPic.In.msgType = "img";
            postPic.In.msgResId = createMsgRes.Out.postresname;
            postPic.In.msgResName = imgFileName;
            // The size comes from the FileInfo created at the top and is converted by
            // Utils.GetFileSizeInWord.
            postPic.In.msgResSize = Utils.GetFileSizeInWord(imgFileInfo.Length);
            // The text is the intent text from OnCreate, re-encoded as UTF-8 Base64, so without
            // that extra an empty text is sent.
            postPic.In.msgTextB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(_postMsg));

            await postPic.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

            // The temp files are deleted after the post whether it succeeded or not, as on the
            // early returns above.
            progress_ind.Cancel();

            if(System.IO.File.Exists(imgFilePath))
            {
                System.IO.File.Delete(imgFilePath);
            }
            if (System.IO.File.Exists(tnImgFilePath))
            {
                System.IO.File.Delete(tnImgFilePath);
            }

            // A successful send and a failed send differ only in the toast shown; the activity
            // finishes either way.
            if (postPic.ResultCode != HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                Toast.MakeText(this, string.Format("网络访问失败({0})，稍后再试。", postPic.ResultCode), ToastLength.Long).Show();
            }
            else
            {
                Toast.MakeText(Application, "图片已成功发布。", ToastLength.Short).Show();
            }

            Finish();
        }
    }
}
