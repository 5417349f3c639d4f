using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CredentialManagement;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;
using static CredentialManagement.NativeMethods;

namespace MelsaVel.Source.Service
{
	internal class PasswordManager
	{
		private struct PasswordResponse
		{
			public string Password;

			public CREDErrorCodes StatusCode;

			public PasswordResponse(string password, CREDErrorCodes error)
			{
				Password = password;
				StatusCode = error;
			}
		}

		/// <summary>
		/// The protection entropy for the on-disk copy of the credential password
		/// </summary>
		private static readonly byte[] KeyCopyEntropy = Encoding.UTF8.GetBytes("com.melsavel.credential-key");

		/// <summary>
		/// Whether this session has already checked the copy of the credential password
		/// </summary>
		private static bool keyCopyChecked;

		/// <summary>
		/// Whether the credential read was already retried this session
		/// </summary>
		private static bool readRetried;

		/// <summary>
		/// Save the credential with username and password, password will be encrypted
		/// </summary>
		/// <param name="resourceName">Resource name the resource need to save or update</param>
		/// <param name="username">Username will be associated with the resource</param>
		/// <param name="secret">The secret data related with the resource and username</param>
		/// <returns>PasswordResponse</returns>
		private static PasswordResponse SaveCredential(string resourceName, string username, string secret)
		{
			try
			{
				Credential credential = new Credential
				{
					Target = resourceName,
					Username = username,
					Password = secret,
					Type = CredentialType.Generic,
					PersistanceType = PersistanceType.LocalComputer
				};
				if (credential.Save())
				{
					return new PasswordResponse(secret, CREDErrorCodes.NO_ERROR);
				}
				// Must follow Save directly, before any other call can change the last error.
				int lastWin32Error = Marshal.GetLastWin32Error();
				return new PasswordResponse(secret, (CREDErrorCodes)lastWin32Error);
			}
			catch
			{
				// Any exception is reported as an invalid parameter.
				return new PasswordResponse(secret, CREDErrorCodes.ERROR_INVALID_PARAMETER);
			}
		}

		/// <summary>
		/// Get the encrypted credential resource
		/// </summary>
		/// <param name="resourceName">Resource name</param>
		/// <param name="username">Username related with the resource</param>
		/// <returns>PasswordResponse</returns>
		private static PasswordResponse GetCredential(string resourceName, string username)
		{
			try
			{
				Credential credential = new Credential
				{
					Target = resourceName,
					Username = username
				};
				if (credential.Load())
				{
					return new PasswordResponse(credential.Password, CREDErrorCodes.NO_ERROR);
				}
			}
			catch (Exception ex)
			{
				AppDelegate.LogFile("Error while loading credential password: " + ex.Message);
			}
			// Taken after both a false Load and an exception, so the code is whatever Win32 error
			// was set last.
			CREDErrorCodes error = (CREDErrorCodes)Marshal.GetLastWin32Error();
			return new PasswordResponse(null, error);
		}

		/// <summary>
		/// The protected copy of the credential password, so it survives the
		/// Windows Credential Store losing the entry
		/// </summary>
		private static string KeyCopyPath => Constants.HomePath + "\\.tpmaster.key";

		/// <summary>
		/// The wrapping key is re-copied at most once per session
		/// </summary>
		public static string GetOrCreateCredentialPassword(string resourceName, string username)
		{
			PasswordResponse getResponse = GetCredential(resourceName, username);
			// The read is retried only once per session: up to four more tries 250 ms apart, about
			// one second at most, and later failures return at once.
			if (getResponse.StatusCode != 0 && !readRetried)
			{
				readRetried = true;
				for (int i = 0; i < 4 && getResponse.StatusCode != 0; i++)
				{
					Thread.Sleep(250);
					getResponse = GetCredential(resourceName, username);
				}
			}
			if (getResponse.StatusCode == CREDErrorCodes.NO_ERROR)
			{
				if (!string.IsNullOrEmpty(getResponse.Password))
				{
					// An empty password is returned but never copied to disk.
					KeepKeyCopy(getResponse.Password);
				}
				return getResponse.Password;
			}
			AppDelegate.LogFile($"Error while getting credential - Code: {getResponse.StatusCode}");
			string keyCopy = ReadKeyCopy();
			if (keyCopy != null)
			{
				AppDelegate.LogFile("Using the protected copy of the credential password");
				// Only a missing entry is written back from the copy; other read errors leave the
				// store untouched, and the copy is returned even if the restore fails.
				if (getResponse.StatusCode == CREDErrorCodes.ERROR_NOT_FOUND)
				{
					PasswordResponse saveResponse = SaveCredential(resourceName, username, keyCopy);
					AppDelegate.LogFile($"Restore the credential password from its copy - Code: {saveResponse.StatusCode}");
				}
				return keyCopy;
			}
			// A new random password is made only when no credential file exists, so an existing
			// file is never paired with a fresh password; otherwise null.
			if (getResponse.StatusCode == CREDErrorCodes.ERROR_NOT_FOUND && !ConnectionService.HasCredentialFile())
			{
				AppDelegate.LogFile("No credential file and no credential password -> Create new one");
				string randomString = ConnectionService.RandomString(256);
				PasswordResponse saveResponse2 = SaveCredential(resourceName, username, randomString);
				if (saveResponse2.StatusCode == CREDErrorCodes.NO_ERROR)
				{
					AppDelegate.LogFile("Create a new credential password successfully!");
					// The disk copy is written only after the store accepted the new password.
					WriteKeyCopy(randomString);
					return randomString;
				}
				AppDelegate.LogFile($"Credential could not be saved - Code: {saveResponse2.StatusCode}");
				return null;
			}
			return null;
		}

		/// <summary>
		/// The protected on-disk copy of the credential password
		/// </summary>
		public static string GetCredentialPasswordCopy()
		{
			return ReadKeyCopy();
		}

		/// <summary>
		/// Protects a copy of the credential password once per session, when no copy exists yet
		/// </summary>
		private static void KeepKeyCopy(string password)
		{
			if (keyCopyChecked)
			{
				return;
			}
			// Set before reading, so a failed read or write is not attempted again this session.
			keyCopyChecked = true;
			string existing = ReadKeyCopy();
			if (existing == null)
			{
				WriteKeyCopy(password);
			}
			else if (existing != password)
			{
				AppDelegate.LogFile("The protected copy holds another credential password; both are tried");
			}
		}

		private static string ReadKeyCopy()
		{
			if (!File.Exists(KeyCopyPath))
			{
				return null;
			}
			try
			{
				byte[] cipher = File.ReadAllBytes(KeyCopyPath);
				// CurrentUser scope and the same entropy are needed, so only the Windows user who
				// wrote the copy can read it.
				byte[] plain = ProtectedData.Unprotect(cipher, KeyCopyEntropy, DataProtectionScope.CurrentUser);
				string password = Encoding.UTF8.GetString(plain);
				// An empty decrypted value counts as no copy.
				return string.IsNullOrEmpty(password) ? null : password;
			}
			catch (Exception ex)
			{
				AppDelegate.LogFile("Could not read the copy of the credential password: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Writes to a temp file first, so a copy already sitting there is never torn apart
		/// </summary>
		private static void WriteKeyCopy(string password)
		{
			string temp = KeyCopyPath + ".tmp";
			try
			{
				byte[] data = Encoding.UTF8.GetBytes(password);
				byte[] cipher = ProtectedData.Protect(data, KeyCopyEntropy, DataProtectionScope.CurrentUser);
				Directory.CreateDirectory(Constants.HomePath);
				File.WriteAllBytes(temp, cipher);
				if (File.Exists(KeyCopyPath))
				{
					// Clears the Hidden flag from the last write before the existing copy is
					// replaced.
					File.SetAttributes(KeyCopyPath, FileAttributes.Normal);
					File.Replace(temp, KeyCopyPath, null, ignoreMetadataErrors: true);
				}
				else
				{
					File.Move(temp, KeyCopyPath);
				}
				// Hidden is set again after every Replace or Move.
				File.SetAttributes(KeyCopyPath, File.GetAttributes(KeyCopyPath) | FileAttributes.Hidden);
				AppDelegate.LogFile("Kept a protected copy of the credential password");
			}
			catch (Exception ex)
			{
				AppDelegate.LogFile("Could not keep a copy of the credential password: " + ex.Message);
			}
		}
	}
}
