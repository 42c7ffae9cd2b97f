/*
 * Queries the product API for a product's versions and for the products available to the signed-in
 * user, deserializing each JSON array body with Newtonsoft.Json. Both methods return null when the
 * status is not a success or the body is missing, so callers must check for null.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Generic;
using static Ralmeto.Updater;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace Ralmeto
{
    internal class ProductFetcher
    {
        
        public static async Task<ProductVersion[]> GetVersion(string product)
        {

            RequestsHandler requestHandler = new RequestsHandler("https://api.example:84/api/");
            RestSharp.RestResponse response;
            // The Authorization header is added only when a user is logged in; otherwise the
            // version request goes out without credentials.
            if (UserSession.IsUserLoggedIn)
            {
                response = await requestHandler.getRestData("getVersion/" + product, RestSharp.Method.Get, null, new Dictionary<string, string> { { "Authorization", "Token " + UserSession.Token } });
            }
            else
            {
                response = await requestHandler.getRestData("getVersion/" + product, RestSharp.Method.Get, null, null);
            }
            // Writes the body, status and any transport error to the debug output.
            Debug.WriteLine(response.Content + "output" + response.StatusDescription + response.StatusCode + response.ErrorException + response.ErrorMessage);
          
            if (response.IsSuccessStatusCode)
            {
                if (response.Content != null)
                {
                    // A body consisting of the JSON literal null also deserializes to null here.
                    ProductVersion[] versionsArray = JsonConvert.DeserializeObject<ProductVersion[]>(response.Content);
                    return versionsArray;
                }
            }
            
            return null;
        }
        public static async Task<AvailableProducts[]> getAvailableProducts()
        {
            RequestsHandler requestHandler = new RequestsHandler("https://api.example:84/api/");
            // Unlike GetVersion, this always sends the token header, built from whatever
            // UserSession.Token currently holds.
            var response = await requestHandler.getRestData("availableProducts/", RestSharp.Method.Get, null, new Dictionary<string, string> { { "Authorization", "Token " + UserSession.Token } });

            Debug.WriteLine(response.Content + "output Verze" + response.StatusDescription + response.StatusCode + response.ErrorException + response.ErrorMessage);

            if (response.IsSuccessStatusCode)
            {
                if (response.Content != null)
                {
                    AvailableProducts[] versionsArray = JsonConvert.DeserializeObject<AvailableProducts[]>(response.Content);
                    return versionsArray;
                }
            }

            return null;
        }
    }
    
}
