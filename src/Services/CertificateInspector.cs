/*
 * Grades the server certificate seen in a TLS validation callback. Detail lists the certificate's
 * subject, issuer, validity, thumbprint and the policy errors. A keyword found case-insensitively in
 * the issuer of the certificate or of any chain element hints at an SSL-inspecting proxy; it and any
 * policy error give a warning named in Summary, which stays null when there is none.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ApiConnectivityCheck.Services;

public sealed class CertificateInspection
{
    public bool HasWarning { get; init; }

    public string? Summary { get; init; }

    public string Detail { get; init; } = "";
}

public static class CertificateInspector
{
    public static CertificateInspection Inspect(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors policyErrors, IEnumerable<string> keywords)
    {
        var lines = new List<string>();
        var issuers = new List<string>();
        if (certificate is null)
        {
            lines.Add("証明書が提示されませんでした。");
        }
        else
        {
            issuers.Add(certificate.Issuer);
            lines.Add($"Subject: {certificate.Subject}");
            lines.Add($"Issuer: {certificate.Issuer}");
            lines.Add($"NotBefore: {certificate.GetEffectiveDateString()}");
            lines.Add($"NotAfter: {certificate.GetExpirationDateString()}");
            lines.Add($"Thumbprint: {certificate.GetCertHashString()}");
        }

        issuers.AddRange(chain?.ChainElements.Select(x => x.Certificate.Issuer) ?? []);
        lines.Add($"PolicyErrors: {policyErrors}");

        var warnings = new List<string>();
        var keyword = keywords.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) &&
            issuers.Any(i => i.Contains(k, StringComparison.OrdinalIgnoreCase)));
        if (keyword is not null)
        {
            warnings.Add($"SSLインスペクションの可能性があります (キーワード: {keyword})");
            lines.Add($"発行者にSSLインスペクションのキーワード「{keyword}」が含まれています。");
        }

        if (policyErrors != SslPolicyErrors.None)
        {
            warnings.Add($"証明書の検証エラー ({policyErrors})");
        }

        return new CertificateInspection
        {
            HasWarning = warnings.Count > 0,
            Summary = warnings.Count == 0 ? null : string.Join(" / ", warnings),
            Detail = string.Join(Environment.NewLine, lines)
        };
    }
}
