using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Org.Apache.Cordova.Engine;
using PxtDroidCore;
using Encoding = System.Text.Encoding;
using Uri = System.Uri;
using WebView = Android.Webkit.WebView;


namespace AppLib
{
	class CachedIndexWebViewClient:Org.Apache.Cordova.Engine.SystemWebViewClient
	{
		/// <summary>
		/// May be null; ShouldOverrideUrlLoading and GetLocalAssetFile check it before use.
		/// </summary>
		ErpAppWebFragment webFragment;
		/// <summary>
		/// The build the cache must match: DownloadIndexAsync writes it to version.text and
		/// ReadManifest compares against it.
		/// </summary>
		readonly int buildNumber;
		readonly string cacheDirectory;
		readonly string host;
		readonly string homePageUrl;
		OnHomePageLoaded onHomePageLoaded;
		/// <summary>
		/// Maps an absolute request path such as "/index.html" to the name of an encrypted file in
		/// cacheDirectory; stays null until LoadManifest succeeds.
		/// </summary>
		Dictionary<string, string> manifest;
		public bool IsManifestLoaded;
		private string GetPassphrase()
		{
			return "<ENCRYPTION_PASSPHRASE>";
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public CachedIndexWebViewClient(ErpAppWebFragment fragment, SystemWebViewEngine engine, int buildNo, string hostName, OnHomePageLoaded homePageLoaded)
			:base(engine)
		{
			webFragment=fragment;
			buildNumber=buildNo;
			onHomePageLoaded=homePageLoaded;
			cacheDirectory=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(),"index_cache");
			host=hostName;
			homePageUrl=string.Format("https://{0}/index.html",host);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		[Obsolete("deprecated")]
		public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
		{
			// The prefix check ignores case; returning false lets the WebView load the URL itself,
			// so it reaches ShouldInterceptRequest, while true stops navigation and the URL opens
			// externally if a fragment exists.
			if(url.StartsWith("https://w3gen", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if(webFragment!=null)
			{
				webFragment.OpenExternalUrl(url);
			}
			return true;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, Android.Webkit.IWebResourceRequest request)
		{
			// Same rule as the string overload, applied to the request's URL.
			string text=request.Url.ToString();
			if(text.StartsWith("https://w3gen", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if(webFragment!=null)
			{
				webFragment.OpenExternalUrl(text);
			}
			return true;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnReceivedSslError(WebView view, Android.Webkit.SslErrorHandler handler, Android.Net.Http.SslError error)
		{
			// Cancelling aborts the load on any certificate error.
			handler.Cancel();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnPageFinished(WebView view, string url)
		{
			base.OnPageFinished(view, url);
			// Exact string match, so a query string or other variation of the home URL does not
			// fire the callback.
			if(url==homePageUrl)
			{
				onHomePageLoaded();
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		[Obsolete("deprecated")]
		public override Android.Webkit.WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, string url)
		{
			// Returning null lets the WebView fetch other URLs from the network as usual.
			if(!(url.StartsWith("https://w3gen", StringComparison.OrdinalIgnoreCase)))
			{
				return null;
			}
			// Only the path is used for lookup, so a URL ending in "/app.js?v=2" looks up
			// "/app.js".
			string uri=new Uri(url).AbsolutePath;
			byte[] data=null;
			// The theme stylesheet is served as stored, without decryption; a read failure leaves
			// data null and the path falls through to the manifest lookup.
			if(uri=="/css-override")
			{
				try
				{
					data=File.ReadAllBytes(Path.Combine(cacheDirectory, "css-override.css.base64"));
				}
				catch(Exception)
				{
				}
			}
			if(data==null)
			{
				string md5=string.Empty;
				if(manifest!=null)
				{
					// TryGetValue sets md5 to null when the path is absent, which the empty check
					// below covers.
					manifest.TryGetValue(uri,out md5);
				}
				if(String.IsNullOrEmpty(md5))
				{
					// With no manifest or no entry, the response is an empty HTML body rather than
					// a network fetch.
					return new Android.Webkit.WebResourceResponse("text/html","UTF-8",new MemoryStream(Encoding.UTF8.GetBytes("")));
				}
				// Null here means the cached file is missing or could not be decrypted.
				data=DecryptFileBytes(Path.Combine(cacheDirectory,md5));
				if(data==null)
				{
					return new Android.Webkit.WebResourceResponse("text/html","UTF-8",new MemoryStream(Encoding.UTF8.GetBytes("")));
				}
			}
			// The extension picks the MIME type; anything unlisted, e.g. ".svg" or no extension,
			// is reported as application/json.
			var ext=uri=="/css-override"?".css":Path.GetExtension(uri);
			var contentType=string.Empty;
			switch(ext)
			{
			case ".html":
				contentType="text/html";
				break;
			case ".css":
				contentType="text/css";
				break;
			case ".js":
				contentType="text/javascript";
				break;
			case ".png":
				contentType="image/png";
				break;
			case ".jpg":
				contentType="image/jpg";
				break;
			case ".gif":
				contentType="image/gif";
				break;
			default:
			contentType="application/json";
			break;
			}
			return new Android.Webkit.WebResourceResponse(contentType, "UTF-8", new MemoryStream(data));
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadManifest()
		{
			manifest=ReadManifest(buildNumber);
			// Lets callers see whether intercepted requests can return cached content.
			IsManifestLoaded=manifest!=null;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Dictionary<string, string> ReadManifest(int buildNo)
		{
			var currentBuildNo=ReadCachedBuildNumber();
			// A missing or unparsable version file reads as 0, so an unfinished download makes
			// this return null.
			if(currentBuildNo!=buildNo)
			{
				return null;
			}
			string appDataDir=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(),"index_cache");
			if(Directory.Exists(appDataDir)==false)
			{
				return null;
			}
			// Only the first matching manifest file is used.
			string[] files=Directory.GetFiles(appDataDir,"manifest_*.base64");
			if(files.Length>0)
			{
				Dictionary<string,string> dictionary=new Dictionary<string, string>();
				string text=files[0];
				byte[] bytes=DecryptFileBytes(text);
				if(bytes!=null)
				{
					// Each line is "path|name", e.g. "/index.html | abc123" gives key
					// "/index.html" and value "abc123"; lines without exactly one '|' are skipped,
					// and a repeated path makes Add throw to the caller.
					string[] lines=Encoding.UTF8.GetString(bytes).Split('\n');
					foreach(var line in lines)
					{
						var keyValue=line.Split('|');
						if(keyValue.Length==2)
						{
							dictionary.Add(keyValue[0].Trim(),keyValue[1].Trim());
						}
					}
				}
				// A failed decryption returns null rather than an empty dictionary, so
				// IsManifestLoaded stays false.
				return bytes!=null?dictionary:null;
			}
			return null;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		int ReadCachedBuildNumber()
		{
			// Stays 0 when the file is missing, empty or not a number.
			int buildNo=0;
			var path=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(),"index_cache","version.text");
			try
			{
				var text=File.ReadAllText(path);
				if(!String.IsNullOrEmpty(text))
				{
					buildNo=int.Parse(text);
				}
			}
			catch(Exception)
			{
				buildNo=0;
			}
			return buildNo;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void WriteCachedBuildNumber(int value)
		{
			var path=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(),"index_cache","version.text");
			try
			{
				// Write failures are ignored, which leaves the manifest unreadable on the next
				// load.
				File.WriteAllText(path,value.ToString());
			}
			catch(Exception)
			{
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		byte[] GetSalt()
		{
			// Each SetSaltByte method fills one position and calls the next, so the salt is
			// complete only after the whole chain runs.
			byte[] salt=new byte[8];
			SetSaltByte0(ref salt);
			return salt;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte0(ref byte[] salt)
		{
			salt[0]=byte.Parse("115");
			SetSaltByte1(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte1(ref byte[] salt)
		{
			salt[1]=byte.Parse("117");
			SetSaltByte2(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte2(ref byte[] salt)
		{
			salt[2]=byte.Parse("112");
			SetSaltByte3(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte3(ref byte[] salt)
		{
			salt[3]=byte.Parse("101");
			SetSaltByte4(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte4(ref byte[] salt)
		{
			salt[4]=byte.Parse("114");
			SetSaltByte5(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte5(ref byte[] salt)
		{
			salt[5]=byte.Parse("115");
			SetSaltByte6(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte6(ref byte[] salt)
		{
			salt[6]=byte.Parse("105");
			SetSaltByte7(ref salt);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetSaltByte7(ref byte[] salt)
		{
			salt[7]=byte.Parse("116");
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		byte[] Encrypt(byte[] file, byte[] passkey)
		{
			byte[] encrypted=null;
			byte[] saltBytes=GetSalt();
			using(MemoryStream ms=new MemoryStream())
			{
				using(RijndaelManaged AES=new RijndaelManaged())
				{
					AES.KeySize=256;
					AES.BlockSize=128;
					// PBKDF2 with 1000 iterations; the first 32 derived bytes become the key and
					// the next 16 the IV, so a given passkey always gives the same key and IV, and
					// Decrypt must use identical settings.
					var key=new Rfc2898DeriveBytes(passkey,saltBytes,1000);
					AES.Key=key.GetBytes(AES.KeySize/8);
					AES.IV=key.GetBytes(AES.BlockSize/8);
					AES.Mode=CipherMode.CBC;
					using(var cs=new CryptoStream(ms,AES.CreateEncryptor(),CryptoStreamMode.Write))
					{
						cs.Write(file,0,file.Length);
						// Closing flushes the final padded block before ms.ToArray; with the
						// default padding, 20 input bytes become 32 and 32 become 48.
						cs.Close();
					}
					encrypted=ms.ToArray();
					return encrypted;
				}
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		byte[] Decrypt(byte[] fileEncrypted, byte[] passkey)
		{
			// Any failure, such as a wrong key or bad padding, is swallowed and null is returned.
			byte[] decrypted=null;
			byte[] saltBytes=GetSalt();
			try
			{
				using(MemoryStream ms=new MemoryStream())
				{
					using(RijndaelManaged AES=new RijndaelManaged())
					{
						AES.KeySize=256;
						AES.BlockSize=128;
						var key=new Rfc2898DeriveBytes(passkey,saltBytes,1000);
						AES.Key=key.GetBytes(AES.KeySize/8);
						AES.IV=key.GetBytes(AES.BlockSize/8);
						AES.Mode=CipherMode.CBC;
						using(var cs=new CryptoStream(ms,AES.CreateDecryptor(),CryptoStreamMode.Write))
						{
							cs.Write(fileEncrypted,0,fileEncrypted.Length);
							cs.Close();
						}
						decrypted=ms.ToArray();
					}
				}
			}
			catch(Exception)
			{
			}
			return decrypted;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void EncryptFile(string unencryptedFilePath, string savePath)
		{
			byte[] bytesToBeEncrypted=File.ReadAllBytes(unencryptedFilePath);
			byte[] passwordBytes=Encoding.UTF8.GetBytes(GetPassphrase());
			// Hashing turns the passphrase into 32 bytes before key derivation; every encrypt and
			// decrypt helper does the same, so their files are interchangeable.
			passwordBytes=SHA256.Create().ComputeHash(passwordBytes);
			byte[] bytesEncrypted=Encrypt(bytesToBeEncrypted,passwordBytes);
			File.WriteAllBytes(savePath,bytesEncrypted);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void DecryptFile(string encryptedFilePath, string savePath)
		{
			byte[] bytesToBeDecrypted=File.ReadAllBytes(encryptedFilePath);
			byte[] passwordBytes=Encoding.UTF8.GetBytes(GetPassphrase());
			passwordBytes=SHA256.Create().ComputeHash(passwordBytes);
			byte[] bytesDecrypted=Decrypt(bytesToBeDecrypted,passwordBytes);
			File.WriteAllBytes(savePath,bytesDecrypted);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		byte[] GetLocalAssetFile(string fpath)
		{
			// Delegates to the fragment; returns null when there is none.
			if(this.webFragment!=null)
			{
				return webFragment.GetLocalAssetFile(fpath);
			}
			return null;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		byte[] DecryptFileBytes(string fpath)
		{
			if(File.Exists(fpath)==false)
			{
				return null;
			}
			byte[] bytesEncrypted=File.ReadAllBytes(fpath);
			byte[] bytes=Encoding.UTF8.GetBytes(GetPassphrase());
			bytes=SHA256.Create().ComputeHash(bytes);
			byte[] bytesDecrypted=Decrypt(bytesEncrypted,bytes);
			return bytesDecrypted;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void EncryptTextToFile(string originalText, string savePath)
		{
			byte[] bytesToBeEncrypted=Encoding.UTF8.GetBytes(originalText);
			byte[] passwordBytes=Encoding.UTF8.GetBytes(GetPassphrase());
			passwordBytes=SHA256.Create().ComputeHash(passwordBytes);
			byte[] bytesEncrypted=Encrypt(bytesToBeEncrypted,passwordBytes);
			File.WriteAllBytes(savePath,bytesEncrypted);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task<string> DownloadIndexAsync(string serverEndPoint, string themeCssEndPoint, FileTransferProgressIndicator progressHandler)
		{
			// Empty on success; otherwise it holds a status or exception message.
			var errorMessage=string.Empty;
			var destinationPath=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "index_cache");
			if(Directory.Exists(destinationPath)==false)
			{
				Directory.CreateDirectory(destinationPath);
			}
			destinationPath=Path.Combine(destinationPath,"wwwroot.zip");
			try
			{
				var request=new GetUpdatesUrl("",0);
				var dr=await request.DownloadFileAsync(serverEndPoint,destinationPath,sender:this,progressHandler:progressHandler);
				// Only an OK status proceeds to extraction.
				if(dr!=HttpStatusCodes.HTTP_STATUS_CODE_OK)
				{
					errorMessage="Unable to download server index.html";
				}
				else
				{
					var appDataDir=Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "index_cache");
					if(Directory.Exists(appDataDir))
					{
						DirectoryInfo di = new DirectoryInfo(appDataDir);
						// Every file except the zip is deleted first, including the old manifest,
						// version file and theme stylesheet, because ExtractToDirectory throws
						// when a target file already exists; subdirectories are left in place.
						foreach (FileInfo file in di.GetFiles())
						{
							if(file.FullName!=destinationPath) file.Delete();
						}
					}
					ZipFile.ExtractToDirectory(destinationPath,appDataDir);
					if(!String.IsNullOrEmpty(themeCssEndPoint))
					{
						// Stored under the name ShouldInterceptRequest reads for "/css-override",
						// written exactly as downloaded.
						var themeFpath = Path.Combine(appDataDir, "css-override.css.base64");
						using(var client = new WebClient())
						{
							client.DownloadFile(new Uri(themeCssEndPoint), themeFpath);
						}
					}
					// Written only after extraction and the theme download succeed, so a partial
					// failure leaves no version file and ReadManifest rejects the cache.
					WriteCachedBuildNumber(buildNumber);
					if(File.Exists(destinationPath)==true)
					{
						File.Delete(destinationPath);
					}
					return errorMessage;
				}
			}
			catch(Exception exerr)
			{
				// Failures also fall through to the zip deletion below.
				errorMessage=exerr.Message;
			}
			if(File.Exists(destinationPath)==true)
			{
				File.Delete(destinationPath);
			}
			return errorMessage;
		}
	}
}
