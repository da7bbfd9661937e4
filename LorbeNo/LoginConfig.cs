/*
 * Reads login settings from login.json in the application's base directory and converts them into
 * the library's LocalConfig. Load throws InvalidDataException when the file is missing or the JSON
 * deserializes to null, and it matches property names case-insensitively.
 */
using System;
using System.IO;
using System.Text.Json;
using Jallevan.LoginBilling.Desktop;

namespace LorbeNo;

public sealed record LoginConfig(
	string GoogleClientId,
	string? GoogleClientSecret = null,
	string? AppleServicesId = null,
	string? AppleReturnUrl = null,
	string[]? Audiences = null,
	string AppId = "lorbeno"
)
{
	internal static string FilePath => Path.Combine(AppContext.BaseDirectory, "login.json");

	public static LoginConfig Load()
	{
		if (!File.Exists(FilePath))
		{
			throw new InvalidDataException("ログイン設定がありません。");
		}

		string json = File.ReadAllText(FilePath);
		LoginConfig? config = JsonSerializer.Deserialize<LoginConfig>(json, new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true
		});

		return config ?? throw new InvalidDataException("ログイン設定が空です。");
	}

	internal LocalConfig ToLocal()
	{
		// Null audiences become an empty array. The literal 31 and the nulls fill LocalConfig
		// positions that this record has no field for.
		return new LocalConfig(Audiences ?? [], GoogleClientId, null, null, 31, GoogleClientSecret,
			null, AppleServicesId, AppleReturnUrl, AppId);
	}

	public override string ToString()
	{
		// Replaces the record's generated ToString so that only AppId is printed and the client id
		// and secret are left out.
		return "LoginConfig(" + AppId + ")";
	}
}
