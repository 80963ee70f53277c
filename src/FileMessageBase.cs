/*
 * An activity that lets the user pick a file, confirm it and upload it as a public message.
 * OnCreate decodes an optional caption from the launching intent. Init reads the temp storage path
 * and checks read-storage permission, which leads, directly or through the permission callback, to
 * OnReadExternalDataPermission. That either finishes the activity or starts the picker. The picker
 * copies the chosen file into temp storage and shows a confirm dialog whose OK button runs
 * SendFile. SendFile makes three web requests in order: upload the content, fetch a session key,
 * then send a message that points to the uploaded resource. Each step's failure deletes the temp
 * copy and finishes.
 */
using System;
using System.IO;
using System.Text;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;

using PxtDroidCore;

using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

namespace AppLib
    {
    public class FileMessageBase : PxtDroidCore.Activity
        {
        /// <summary>
        /// Request code given to RequestPermissions and matched in OnRequestPermissionsResult.
        /// </summary>
        public const int PERM_READ_EXTERNAL_DATA = 1;

        /// <summary>
        /// Status values for OnReadExternalDataPermission. The first three start the picker, and
        /// any other value finishes the activity.
        /// </summary>
        public const int PERMISSION_NOT_NEEDED = 0;
        public const int PERMISSION_ALREADY_EXIT = 1;
        public const int PERMISSION_GRANTED = 2;
        public const int PERMISSION_DENIED = 3;

        /// <summary>
        /// Kept so OnStop can dismiss it; either button handler clears it.
        /// </summary>
        private SimpleAlertDialog ConfirmSendDialog;

        public string TempStoragePath { get; set; }

        /// <summary>
        /// Put at the front of the confirmation text and sent base64-encoded as the message body.
        /// It stays empty when the extra is missing or not valid base64.
        /// </summary>
        private string MsgCaption = "";

        protected override void OnCreate(Bundle savedInstanceState)
            {
            base.OnCreate(savedInstanceState);

            // The extra is expected to hold UTF-8 text encoded as base64.
            string caption = Intent.GetStringExtra(AppLibStr.GetString(AppLibStrResId.ext_path));
            if (!string.IsNullOrEmpty(caption))
                {
                // Malformed base64 throws FormatException, which is caught, so the caption stays
                // empty and the screen still opens.
                try
                    {
                    MsgCaption =
                        System.Text.Encoding.UTF8.GetString(
                            System.Convert.FromBase64String(caption));
                    }
                catch (Exception)
                    {
                    }
                }
            }

        protected override void OnStop()
            {
            base.OnStop();

            // Only a finishing screen drops the dialog; one that only stops shows it on return.
            if (ConfirmSendDialog != null && IsFinishing)
                {
                ConfirmSendDialog.Dismiss();
                }
            }

        public void Init()
        {
            // TempStoragePath must be set before the permission check, because the check can lead
            // synchronously into InitFileMessage, which writes there.
            var app = (PxtDroidCore.Application)Application;
            TempStoragePath = app.MainAppState.TempStoragePath;
            CheckReadExternalDataPermission();
        }

        public void CheckReadExternalDataPermission()
            {
            // Runtime permissions exist only from Android 6.0 (API 23). Older versions grant at
            // install, so no request is made.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                if (CheckSelfPermission(Manifest.Permission.ReadExternalStorage) ==
                    Permission.Granted)
                    {
                    OnReadExternalDataPermission(PERMISSION_ALREADY_EXIT);
                    }
                else
                    {
                    // The answer arrives later in OnRequestPermissionsResult with request code 1.
                    RequestPermissions(
                        new string[] { Manifest.Permission.ReadExternalStorage }, PERM_READ_EXTERNAL_DATA);
                    }
                }
            else
                {
                OnReadExternalDataPermission(PERMISSION_NOT_NEEDED);
                }
            }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
            {
                if (requestCode == PERM_READ_EXTERNAL_DATA)
                {
                    // An empty result array, as happens when the request is interrupted, counts as
                    // a denial.
                    if (grantResults != null && grantResults.Length > 0 &&
                        grantResults[0] == Permission.Granted)
                    {
                        Toast.MakeText(Application, Application.GetString(Resource.String.txt_external_storage_permission_granted), ToastLength.Short).Show();
                        OnReadExternalDataPermission(PERMISSION_GRANTED);
                    }
                    else
                    {
                        Toast.MakeText(Application, Application.GetString(Resource.String.txt_external_storage_permission_denied), ToastLength.Short).Show();
                        OnReadExternalDataPermission(PERMISSION_DENIED);
                    }
                }
            }

        public void OnReadExternalDataPermission(int status)
            {
            switch (status)
                {
                case PERMISSION_NOT_NEEDED:
                case PERMISSION_ALREADY_EXIT:
                case PERMISSION_GRANTED:
                    InitFileMessage();
                    break;

                default:
                    Finish();
                    break;
                }
            }

        async public void InitFileMessage()
        {
            try
            {
                // PickFile returns null when the user backs out without choosing; the activity
                // then closes.
                var file = await CrossFilePicker.Current.PickFile();

                if (file == null)
                {
                    Finish();
                    return;
                }

                // copy selected file to destinated strorage
                var fileName = file.FileName;
                // GetFileName strips any directory part, so "docs/a.pdf" is copied to
                // TempStoragePath/a.pdf. WriteAllBytes overwrites an earlier copy with the same
                // name.
                var dstFilePath =
                    System.IO.Path.Combine(TempStoragePath, System.IO.Path.GetFileName(fileName));
                System.IO.File.WriteAllBytes(dstFilePath, file.DataArray);
                // Popup confirmation
                ConfirmSendDialog = new SimpleAlertDialog(this, -1, -1,
                    this.MsgCaption +
                    AppStrings.TXT_CONFIRM_SEND_FILE_HEADER +
                    fileName + AppStrings.TXT_CONFIRM_SEND_FILE_TAIL);
                ConfirmSendDialog.SetPositiveButton(
                    AppStrings.TXT_OK,
                    (sender, e) =>
                    {
                        // SendFile is async void, so this handler returns at its first await while
                        // the upload carries on.
                        SendFile(this, fileName, dstFilePath);
                        ConfirmSendDialog = null;
                    });
                ConfirmSendDialog.SetNegativeButton(
                    AppStrings.TXT_CANCEL, (sender, e) =>
                    {
                        ConfirmSendDialog = null;
                        Finish();
                    });
                ConfirmSendDialog.Display();
            }
            catch (Exception)
            {
                // Any exception while picking, copying or building the dialog shows this error and
                // closes the activity.
                Toast.MakeText(Application, AppStrings.TXT_ERROR_NETWORK_FILEBROWSER, ToastLength.Short).Show();
                Finish();
            }
        }

        async private void SendFile(
            PxtDroidCore.Activity ThisActivity, string fileName, string filePath)
            {
            var fi = new FileInfo(filePath);

            // check file size
            if (fi.Length > (10 * 1024 * 1024))
                {
                Toast.MakeText(
                    Application, AppStrings.TXT_ERROR_FILE_TOO_BIG,
                    ToastLength.Long).Show();
                System.IO.File.Delete(filePath);
                Finish();
                return;
                }

            var app = (PxtDroidCore.Application)Application;
            var state = app.MainAppState;

            var progress =
                new ProgressIndicator(
                    this, 1, false, false, true, null);
            progress.Show(AppStrings.TXT_MSG_CREATE_RESOURCE_1);

            // Step 1 uploads the whole file as base64, which grows it by about 4/3. A
            // 10,485,760-byte file becomes a 13,981,016-character string.
            var createMsgRes =
                new CreateMsgResource(state.ApiUrl, state.AppInternalVersion);

            createMsgRes.In.b64Data =
                System.Convert.ToBase64String(
                    System.IO.File.ReadAllBytes(filePath));

            await createMsgRes.ExecuteAsync(state.WebRequestSyncService.WebReq, true, 45);

            if (createMsgRes.ResultCode !=
                HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                progress.Cancel();
                Toast.MakeText(
                    this, string.Format(
                        AppStrings.TXT_NETWORK_ERROR_N_1,
                        createMsgRes.ResultCode), ToastLength.Long)
                    .Show();
                System.IO.File.Delete(filePath);
                Finish();
                return;
            }

            // An OK status with no resource name still counts as failure, and the toast shows the
            // OK code.
            if (string.IsNullOrEmpty(createMsgRes.Out.postresname))
            {
                progress.Cancel();
                Toast.MakeText(
                    this, string.Format(
                        AppStrings.TXT_NETWORK_ERROR_N_1,
                        createMsgRes.ResultCode), ToastLength.Long)
                    .Show();
                System.IO.File.Delete(filePath);
                Finish();
                return;
            }

            progress.ResetMessage(AppStrings.TXT_MSG_CREATE_RESOURCE_2);

            // Step 2 fetches the session key that step 3 needs for its header.
            var initMsgRes =
                new InitPublicMsg(state.ApiUrl, state.AppInternalVersion);

            await initMsgRes.ExecuteAsync(state.WebRequestSyncService.WebReq, true, 45);

            if (initMsgRes.ResultCode !=
                HttpStatusCodes.HTTP_STATUS_CODE_OK)
            {
                progress.Cancel();
                Toast.MakeText(
                    this, string.Format(
                        AppStrings.TXT_NETWORK_ERROR_N_1,
                        initMsgRes.ResultCode), ToastLength.Long)
                    .Show();
                System.IO.File.Delete(filePath);
                Finish();
                return;
            }

            progress.ResetMessage(AppStrings.TXT_MSG_CREATE_RESOURCE_3);

            var sendPublicMsg =
                new SendPublicMsg(state.ApiUrl, state.AppInternalVersion);

            // The header is built from the session key and then encrypted before sending.
            var msgHeader = string.Format(
                AppStrings.TXT_PUBLIC_SESSION_PREFORMATTED, initMsgRes.Out.sessionkey);

            sendPublicMsg.In.msgHeader = Utils.EncryptSessionString(msgHeader);

            sendPublicMsg.In.msgType =
                ((int)PxtShared.PublicMsgAttachmentTypes
                    .PublicMsgAttType_Normal).ToString();

            // This links the message to the resource uploaded in step 1 by its returned name.
            sendPublicMsg.In.msgResId = createMsgRes.Out.postresname;
            sendPublicMsg.In.msgResName = fileName;
            // The size text comes from the length read before the upload, not from the encoded
            // data.
            sendPublicMsg.In.msgResSize =
                Utils.GetFileSizeInWord(fi.Length);
            sendPublicMsg.In.msgTextB64 =
                System.Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(MsgCaption));

            await sendPublicMsg.ExecuteAsync(state.WebRequestSyncService.WebReq, true, 45);

            progress.Cancel();

            // remove file after sending finished, regardless of result
            if (System.IO.File.Exists(filePath))
                {
                System.IO.File.Delete(filePath);
                }

            // The result only chooses which toast appears; the activity finishes either way.
            if (sendPublicMsg.ResultCode !=
                HttpStatusCodes.HTTP_STATUS_CODE_OK)
                {
                Toast.MakeText(
                    this, string.Format(
                        AppStrings.TXT_NETWORK_ERROR_N_1,
                        sendPublicMsg.ResultCode), ToastLength.Long)
                    .Show();
                }
            else
                {
                Toast.MakeText(
                    Application, AppStrings.TXT_MSG_SENDING_FILE_SUCCESS,
                    ToastLength.Short).Show();
                }

            Finish();
            }
        }
    }
