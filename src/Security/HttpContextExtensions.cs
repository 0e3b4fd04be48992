/*
 * Keeps an Identity cookie sign-in in step with the user store when called during a request. A
 * principal that is signed in but has no stored user is signed out. Otherwise the sign-in is
 * refreshed once more than a minute has passed. The session stores the last refresh time, and
 * claims transformation is re-run so the current request sees the refreshed claims. Session must
 * be available on the context.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.AspNetCore.Mvc.Security
{
    public static class HttpContextExtensions
    {
        public static async Task RefreshLoginAsync<TUser>(this HttpContext context) where TUser:class
        {
            if (context.User == null) return;

            var userManager = context.RequestServices.GetRequiredService<UserManager<TUser>>();
            var signInManager = context.RequestServices.GetRequiredService<SignInManager<TUser>>();

            var user = await userManager.GetUserAsync(context.User);
            var isSignedIn = signInManager.IsSignedIn(context.User);

            // A user who is neither found nor signed in is left untouched.
            if (user == null && isSignedIn)
            {
                await signInManager.SignOutAsync();
            }
            else if (isSignedIn)
            {
                //Revalidate the session every minute

                string? dateSessionStr = context.Session.GetString("logincookielastrefresh");
                long? dateSession = null;

                if (long.TryParse(dateSessionStr, out long dateSessionTemp))
                {
                    dateSession = dateSessionTemp;
                }

                // A missing or unparsable timestamp forces a refresh. Ticks of local time are
                // compared, so a refresh stored 90 seconds ago gives 1.5 minutes and triggers
                // another.
                if (dateSession == null || (DateTime.Now - new DateTime(dateSession.Value)).TotalMinutes > 1)
                {
                    await signInManager.RefreshSignInAsync(user!);

                    var claimsTransformer = context.RequestServices.GetService<IClaimsTransformation>();

                    if (claimsTransformer != null)
                    {
                        // The transformer is applied to the current principal so this request uses
                        // the transformed claims.
                        context.User = await claimsTransformer.TransformAsync(context.User);
                    }

                    context.Session.SetString("logincookielastrefresh", DateTime.Now.Ticks.ToString());

                    // Committing saves the new timestamp right away, so requests that follow skip
                    // the refresh for the next minute.
                    await context.Session.CommitAsync();
                }

            }
        }
    }
}
