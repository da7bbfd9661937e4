/*
 * Checks that a ws or wss server URL ends in /v1/signal, then derives the HTTP base, signal and
 * hosts addresses on the same authority.
 */
using System;
using System.IO;

namespace LorbeNo;

// 接続サーバー（Keyholeサーバー）は `ws(s)://<host>/v1/signal` の形で渡す。ログインの相手は
// 同じドメインの `https://<host>/v1` である。
internal sealed record LoginEndpoints(Uri KeyholeBase, Uri Signal, Uri Hosts)
{
	private const string Suffix = "/signal";

	internal static LoginEndpoints From(string server)
	{
		if (!Uri.TryCreate(server, UriKind.Absolute, out Uri? url)
			|| url.Scheme is not ("ws" or "wss")
			|| !url.AbsolutePath.EndsWith("/v1/signal", StringComparison.Ordinal))
		{
			throw new InvalidDataException("接続サーバーのURLが不正です。");
		}

		string scheme = url.Scheme == "wss" ? "https" : "http";
		string keyholeBase = $"{scheme}://{url.Authority}{url.AbsolutePath[..^Suffix.Length]}";

		return new LoginEndpoints(new Uri(keyholeBase), new Uri(keyholeBase + Suffix), new Uri(keyholeBase + "/hosts"));
	}
}
