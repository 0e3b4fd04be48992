/*
 * Holds two separate helpers. Static members build script tags for the portal's client scripts
 * from options read per request. An instance issues and validates HMAC-SHA256 tokens with one
 * secret, a fixed audience and a given issuer. A token from GenerateToken passes ValidateToken on
 * an instance built with the same secret and issuer until it expires.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Microsoft.AspNetCore.Html;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.AspNetCore.Mvc
{
    public class JwtHelper
    {
        /// <summary>
        /// Drawn once per process and used as the ?v= value in script URLs. The URLs stay fixed
        /// while the app runs and change after a restart, so browsers fetch fresh copies.
        /// </summary>
        private static int rand = new Random().Next();

        public static class Claims
        {
            public const string PortalLoginMethodClaim = "PortalLoginMethod";
            /// <summary>
            /// "iss" is the registered JWT issuer claim name.
            /// </summary>
            public const string ClientIdClaim= "iss";
            public const string ApplicationUserNameClaim = "ApplicationUserName";
        }

        public class Options
        {
            public string? PortalUrl { get; set; }
            public string? ScriptPath { get; set; }
            public string WorkItemClientApplicationCommon { get; set; }
            public string WorkItemClientApplicationExternal { get; set; }
            public string? ClientId { get; set; }
            public string? ClientSecret { get; set; }

            /// <summary>
            /// PortalUrl, ClientId and ClientSecret get no default. PortalUrl must be configured
            /// before GetScriptUrls is called.
            /// </summary>
            public Options()
            {
                ScriptPath = "/Typescript/WorkItemClientApplication/";
                WorkItemClientApplicationCommon = "WorkItemClientApplicationCommon.js?v=" + rand.ToString();
                WorkItemClientApplicationExternal = "WorkItemClientApplicationExternal.js?v=" + rand.ToString();
            }


        }

        public static IHtmlContent GetScriptTags(IHtmlHelper htmlHelper)
        {
            // The snapshot is resolved from request services, so option values are read per
            // request.
            var optionsAccesor = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IOptionsSnapshot<Options>>();

            var htmlFormat = "<script src='{0}'></script>\r\n";

            var urls = GetScriptUrls(optionsAccesor.Value);

            StringBuilder sb = new StringBuilder();
            foreach (var url in urls)
            {
                sb.Append(string.Format(htmlFormat, url));
            }

            // Raw keeps the script tags from being HTML-encoded.
            return htmlHelper.Raw(sb.ToString());
        }

        public static string[] GetScriptUrls(Options options)
        {
            // PortalUrl must be set. Trimming the trailing slash avoids a double slash: "x/"
            // becomes
            // "x/Typescript/WorkItemClientApplication/WorkItemClientApplicationCommon.js?v=42".
            string urlJs = options.PortalUrl!.TrimEnd('/') + options.ScriptPath;

            string[] jsPaths = new string[] {
                urlJs + options.WorkItemClientApplicationCommon,
                urlJs + options.WorkItemClientApplicationExternal
            };

            return jsPaths;
        }

        private void SetSecret(string secret)
        {
            // The key is the secret's ASCII bytes. Tokens created and checked with the same secret
            // string use the same key.
            Key = Encoding.ASCII.GetBytes(secret);
        }

        private readonly JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

        private byte[] Key;
        private string Issuer;
        /// <summary>
        /// Written into every issued token and required on validation.
        /// </summary>
        private string Audience = "TalreniaCustomerPortal";

        public JwtHelper(string Secret, string Issuer)
        {
            this.SetSecret(Secret);
            this.Issuer = Issuer;
        }

        /// <summary>
        /// https://mojoauth.com/blog/signing-jwts-in-csharp/
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GenerateToken(string name)
        {
            // The claim type URI is the standard name claim, so the validated principal's
            // Identity.Name returns this value.
            var claimsIdentity = new ClaimsIdentity(new[]
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", name)
            }
            );

            // Each token is valid for ten minutes from issue and is signed with the shared
            // symmetric key.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = claimsIdentity,
                Expires = DateTime.UtcNow.AddMinutes(10),
                Audience = Audience,
                Issuer = Issuer,
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Key), SecurityAlgorithms.HmacSha256Signature)
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            // WriteToken turns the token into the compact header.payload.signature string.
            var jwtToken = tokenHandler.WriteToken(token);

            return jwtToken;
        }

        public ClaimsPrincipal ValidateToken(string token)
        {

            // An empty string also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException(nameof(token));
            }

            //https://mojoauth.com/blog/working-with-jwts-in-asp-dot-net-core/

            List<SecurityKey> securityKeys = new List<SecurityKey>();

            securityKeys.Add(new SymmetricSecurityKey(Key));

            // A token passes only if it has an expiry, carries the fixed audience and this issuer,
            // and is signed with the key. Lifetime checking stays at its default of enabled.
            var validationParameters = new TokenValidationParameters()
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = securityKeys,
                RequireExpirationTime = true,
                ValidateAudience = true,
                ValidateIssuer = true,
                ValidAudience = Audience,
                ValidIssuer = Issuer
            };


            // A token that fails any check throws rather than returning null. The validated token
            // object is not used.
            ClaimsPrincipal principal = tokenHandler.ValidateToken(token, validationParameters, out SecurityToken validatedToken);


            return principal;
        }
    }
}
