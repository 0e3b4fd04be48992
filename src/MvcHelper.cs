/*
 * Finds the Authorize roles that guard the action a link path points to. The path gives a
 * controller and action name. The endpoint data sources are searched for the first matching action
 * descriptor. Roles from the controller and action AuthorizeAttribute are then joined with commas,
 * and null means no match or no roles.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;

namespace Talrenia.AspNetCore.Mvc
{
    public class MvcHelper
    {
        public static ControllerActionDescriptor? GetControllerActionDescriptor(IEnumerable<EndpointDataSource> endpointDataSources, string controllerName, string actionName)
        {
            var routes = endpointDataSources.SelectMany(es => es.Endpoints).OfType<RouteEndpoint>();

            // Only each endpoint's first action descriptor is checked, and names match exactly
            // with case. When several actions share the names, such as GET and POST overloads, the
            // first one found wins.
            var controllerActionDescriptor = routes
                .Select(e => e.Metadata.OfType<ControllerActionDescriptor>().FirstOrDefault())
                .Where(e => e != null
                    && e.ControllerName == controllerName
                    && e.ActionName == actionName
                ).FirstOrDefault();

            return controllerActionDescriptor;
        }

        public static string? GetControllerRoles(IEnumerable<EndpointDataSource> endpointDataSources, string href)
        {
            // "/Orders/Edit/" becomes "/Orders/Edit" and splits into "", "Orders", "Edit". That
            // gives controller Orders and action Edit, and "/Orders" falls back to Index. A path
            // without a leading slash loses its first segment, and "Orders" alone returns null.
            href = href.TrimEnd('/');

            string[] path = href.Split("/");

            if (path.Length < 2)
            {
                return null;
            }

            string controllerName = path[1];
            string actionName = path.Length > 2 ? path[2] : "Index";

            var controllerActionDescriptor = GetControllerActionDescriptor(endpointDataSources, controllerName, actionName);

            return GetControllerRoles(controllerActionDescriptor);
        }

        public static string? GetControllerRoles(ControllerActionDescriptor? controllerActionDescriptor)
        {
            string? rolesResult = null;


            if (controllerActionDescriptor != null)
            {
                List<string> rolesList = new List<string>();

                // Only the first AuthorizeAttribute on each level counts, including those
                // inherited from base types.
                string rolesController = controllerActionDescriptor.ControllerTypeInfo.GetCustomAttributes(typeof(AuthorizeAttribute), true).Select(a => ((AuthorizeAttribute)a).Roles).FirstOrDefault() ?? "";
                rolesList.Add(rolesController);

                string rolesAction = controllerActionDescriptor.MethodInfo.GetCustomAttributes(typeof(AuthorizeAttribute), true).Select(a => ((AuthorizeAttribute)a).Roles).FirstOrDefault() ?? "";
                rolesList.Add(rolesAction);

                // Empty role strings are skipped: controller "Admin" with no action roles gives
                // "Admin", and both set give "Admin,Editor".
                rolesResult = string.Join(",", rolesList.Where(a => !string.IsNullOrEmpty(a)));
            }

            // Neither level having roles yields null, not an empty string.
            if (rolesResult == "")
            {
                rolesResult = null;
            }

            return rolesResult;


        }



    }
}
