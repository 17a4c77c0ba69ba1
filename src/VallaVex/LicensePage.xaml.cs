/*
 * Activates a license key with a remote licensing service and keeps the activated key in platform
 * secure storage. The button handler normalizes the typed key, posts it with a hashed device
 * fingerprint, and on success stores the key and replaces this page with the main page. Static
 * helpers let other code load, delete or re-check the stored key against a verify endpoint with
 * the same key and fingerprint pair.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;
using App.Interop;

namespace VallaVex;

public partial class LicensePage : ContentPage
{
	private const string API_BASE = "https://licensing.vendor.example";
	private const string StorageKey = "license_key";

	public LicensePage()
	{
		InitializeComponent();
	}

	private async void OnActivateClicked(object sender, EventArgs e)
	{
		// Trimming and upper-casing make " abc-1 " and "ABC-1" the same key, and null entry text
		// becomes empty so it is rejected below.
		var key = LicenseEntry.Text?.Trim().ToUpper() ?? "";
		if (string.IsNullOrEmpty(key))
		{
			ErrorLabel.Text = "Please enter your license key.";
			return;
		}

		// The button stays disabled while the request runs so repeated taps send nothing more; the
		// finally block restores it on every path.
		ActivateBtn.IsEnabled = false;
		ActivateBtn.Text = "ACTIVATING...";
		ErrorLabel.Text = "";

		try
		{
			var fingerprint = GetDeviceFingerprint();
			var body = new System.Text.Json.Nodes.JsonObject
			{
				["license_key"] = key,
				["device_fingerprint"] = fingerprint
			};
			var bodyJson = body.ToJsonString();
			var response = await HttpGateway.PostJsonAsync(API_BASE + "/api/license/activate", bodyJson, null);
			var text = await response.Content.ReadAsStringAsync();

			// The reply is parsed before the status check, so a body that is not JSON throws into
			// the catch block whatever the status.
			var json = JsonSerializer.Deserialize<JsonElement>(text);

			if (response.IsSuccessStatusCode)
			{
				await SaveLicenseKeyAsync(key);
				await Navigation.PushAsync(new MainPage());
				// Removing this page after the push leaves no back entry to it.
				Navigation.RemovePage(this);
			}
			else
			{
				var detail = json.TryGetProperty("detail", out var d) ? d.GetString() ?? text : text;
				ErrorLabel.Text = $"[{(int)response.StatusCode}] {detail}\n\nSent: {bodyJson}\nResp: {text}";
			}
		}
		catch (Exception ex)
		{
			ErrorLabel.Text = "Exception: " + ex.GetType().Name + ": " + ex.Message;
		}
		finally
		{
			ActivateBtn.IsEnabled = true;
			ActivateBtn.Text = "ACTIVATE";
		}
	}

	private static async Task SaveLicenseKeyAsync(string key)
	{
		// Storage errors are swallowed, so activation still navigates even if the key was not
		// saved.
		try { await SecureStorage.SetAsync(StorageKey, key); } catch { }
	}

	public static async Task<string?> LoadLicenseKeyAsync()
	{
		try { return await SecureStorage.GetAsync(StorageKey); } catch { return null; }
	}

	public static void DeleteLicenseKey()
	{
		try { SecureStorage.Remove(StorageKey); } catch { }
	}

	public static string GetDeviceFingerprint()
	{
		try
		{
			// Any change to machine name, user name or OS version yields a different 64-character
			// lowercase hex fingerprint.
			var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
			var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
			return Convert.ToHexString(bytes).ToLower();
		}
		catch
		{
			return "unknown-device";
		}
	}

	public static async Task<bool> VerifyStoredLicense()
	{
		try
		{
			var key = await LoadLicenseKeyAsync();
			if (string.IsNullOrEmpty(key))
				return false;

			var fingerprint = GetDeviceFingerprint();
			var body = new System.Text.Json.Nodes.JsonObject
			{
				["license_key"] = key,
				["device_fingerprint"] = fingerprint
			}.ToJsonString();

			var response = await HttpGateway.PostJsonAsync(API_BASE + "/api/license/verify", body, null);
			return response.IsSuccessStatusCode;
		}
		catch
		{
			// When the request fails with an exception, any stored non-empty key counts as valid.
			var key = await LoadLicenseKeyAsync();
			return !string.IsNullOrEmpty(key);
		}
	}
}
