using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace TScoreWebService
{
    /// <summary>
    /// Reads a JSON request body into a System.Text.Json JsonElement, which the Json.NET
    /// formatters of ASP.NET Core 2.3 cannot fill. A body that is not JSON fails model binding.
    /// </summary>
    public class JsonElementInputFormatter : TextInputFormatter
    {
        public JsonElementInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
            SupportedEncodings.Add(Encoding.UTF8);
        }

        protected override bool CanReadType(Type type)
        {
            return type == typeof(JsonElement);
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(context.HttpContext.Request.Body);
                return await InputFormatterResult.SuccessAsync(document.RootElement.Clone());
            }
            catch (JsonException ex)
            {
                context.ModelState.AddModelError(context.ModelName, ex.Message);
                return await InputFormatterResult.FailureAsync();
            }
        }
    }
}
