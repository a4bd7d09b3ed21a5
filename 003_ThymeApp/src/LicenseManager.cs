/*
 * Checks a signed license blob against the built-in RSA public key and, if the signature holds,
 * parses the leading bytes as UTF-8 JSON into a LicenseInfo. The accepted raw bytes are kept so
 * SaveData can persist them, and LoadData feeds saved bytes back through VerifyLicense. Each
 * successful verification and each DeleteSavedLicense call refreshes reaction activation through
 * Thyme.Instance.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ThymeApp
{
	public class LicenseManager : ISavable
	{
		public LicenseInfo currentLicense;
		/// <summary>
		/// Raw bytes of the last accepted license; SaveData writes these, not the parsed info.
		/// </summary>
		private byte[] currentRawLicense;

		public LicenseManager() { }

		public void LoadInitialDataIfAny()
		{
			Thyme.Saves.LoadPref(this);
		}

		public LicenseInfo VerifyLicense(byte[] license, bool shouldSave = false, bool shouldNotifyUI = false)
		{
			if (license == null)
			{
				return null;
			}

			RSACryptoServiceProvider csp = Utils.DecodeX509PublicKey(Thyme.Licenses.CleanAndConvertToByteArray(Globals.PublicRSAKey, true));

			// Layout is the JSON payload followed by a signature exactly one key length long, e.g.
			// a 2048-bit key means the last 256 bytes are the signature and everything before them
			// is the payload.
			int keySizeByte = csp.KeySize / 8;
			byte[] cipheredJSONData = license.Take(license.Length - keySizeByte).ToArray();
			byte[] signedHash = license.Skip(cipheredJSONData.Length).ToArray();

			var shaCSP = new SHA256CryptoServiceProvider();

			// The trailing bytes are checked as an RSA signature over the SHA-256 hash of the
			// payload; on failure nothing is stored, saved or refreshed and the caller gets null.
			if (!csp.VerifyData(cipheredJSONData, shaCSP, signedHash))
			{
				Log.Error("WRONG SIGNATURE");
				return null;
			}
			else
			{
				Log.Info("VALID LICENSE");
			}

			LicenseInfo deserialized = JsonConvert.DeserializeObject<LicenseInfo>(Encoding.UTF8.GetString(cipheredJSONData, 0, cipheredJSONData.Length));
			currentLicense = deserialized;
			currentRawLicense = license;

			if (shouldSave)
			{
				Thyme.Saves.SavePref(this);
			}
			if (shouldNotifyUI)
			{
				Thyme.ControlPanel.SetLicenseInfoPanel(deserialized);
			}

			Thyme.Instance.UpdateReactionsActivation();

			return deserialized;
		}

		public byte[] CleanAndConvertToByteArray(string text, bool isPublicKey)
		{
			string cleanedString = Utils.CleanLicense(text, isPublicKey);

			if (isPublicKey)
			{
				return Convert.FromBase64String(cleanedString);
			}
			else
			{
				// License text must split into exactly two non-empty, space-separated Base64
				// blocks, which are joined in order; any other count returns null.
				string[] text_parts = cleanedString.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
				if (text_parts.Length != 2)
				{
					return null;
				}

				byte[] part1 = Convert.FromBase64String(text_parts[0]);
				byte[] part2 = Convert.FromBase64String(text_parts[1]);

				byte[] bytes = new byte[part1.Length + part2.Length];
				Buffer.BlockCopy(part1, 0, bytes, 0, part1.Length);
				Buffer.BlockCopy(part2, 0, bytes, part1.Length, part2.Length);

				return bytes;
			}
		}


		public string GetFileName()
		{
			return "UserLicense";
		}

		public bool IsGlobal()
		{
			return false;
		}

		public void LoadData(SaveFile sf)
		{
			Log.Info("Loading License from Save File");
			byte[] bytes = SaveFile.Read(sf, "raw_license", default(byte[]));
			if (bytes != null)
			{
				// Saved bytes go through the signature check again, and shouldSave stays false so
				// loading does not write the file back.
				Thyme.Licenses.VerifyLicense(bytes, shouldNotifyUI: true);
			}
		}

		public SaveFile SaveData()
		{
			Log.Info("Saving license to file...");
			SaveFile save = new SaveFile();
			SaveFile.Write(save, "raw_license", currentRawLicense);
			return save;
		}

		public void DeleteSavedLicense()
		{
			Thyme.Saves.DeletePrefSaveFile(this);
			currentLicense = null;
			Thyme.Instance.UpdateReactionsActivation();
		}


		public bool IsSavedInClearText()
		{
			return false;
		}

	}

	public class LicenseInfo
	{
		public string Name;
		public string Email;
		public string Order;
		public bool isValid;

		public LicenseInfo(string _name, string _email, string _order)
		{
			Name = _name;
			Email = _email;
			Order = _order;
			isValid = true;
		}
	}

}
