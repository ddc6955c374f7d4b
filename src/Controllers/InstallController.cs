/*
 * Handles the install callback: once the portal confirms the caller is an administrator, it turns
 * the received token lifetimes into absolute Unix-second expiry times, then stores them in the
 * database and the shared settings, and finally redirects to the app.
 */
using Brimero.Models;
using Brimero.Models.Backend;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Brimero.Controllers
{
    public class InstallController : Controller
    {
        public ActionResult Index(InstallModel installModel)
        {
            Settings settings = Settings.GetInstance();
            DBController dbController = DBController.GetInstance(settings);

            // Only a portal administrator's tokens are stored; the portal is asked, as for the
            // settings page.
            if (!Utils.IsPortalAdmin(settings, installModel.AUTH_ID))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Both expiry times are set ten minutes early, and the refresh token is given 28 days.
            // With now = 1000 and AUTH_EXPIRES = 3600, the access expiry is 1000 + 3600 - 600 =
            // 4000.
            var tokens = new Dictionary<string, string> {
                {"accessTokenInfo", installModel.AUTH_ID},
                { "accessTokenExpireDate", (now + installModel.AUTH_EXPIRES - TimeSpan.FromMinutes(10).TotalSeconds).ToString()},
                {"refreshTokenInfo", installModel.REFRESH_ID },
                {"refreshTokenExpireDate", (now + TimeSpan.FromDays(28).TotalSeconds - TimeSpan.FromMinutes(10).TotalSeconds).ToString()}
            };

            dbController.SaveAccessTokenInfo(tokens);
            settings.SetAccessTokenInfo(tokens);

            return Redirect(settings.GetAppURL());
        }
    }
}
