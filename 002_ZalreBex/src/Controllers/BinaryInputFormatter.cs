/*
 * Lets MVC actions bind a raw application/octet-stream request body to a byte[] parameter by
 * copying the whole body into memory and returning its bytes.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Threading.Tasks;
using System;

namespace ZalreBex.Controllers
{
public class BinaryInputFormatter : InputFormatter
{
   private const string binaryContentType = "application/octet-stream";
   /// <summary>
   /// This is only the MemoryStream's starting capacity, and larger bodies grow it as they are
   /// copied.
   /// </summary>
   private const int bufferLength = 1024 * 16;

   public BinaryInputFormatter()
   {
       SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse(binaryContentType));
   }

   public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
   {
       using (var ms = new MemoryStream(bufferLength))
       {
           await context.HttpContext.Request.Body.CopyToAsync(ms);
           var content = ms.ToArray();

           return await InputFormatterResult.SuccessAsync(content);
       }
   }

   protected override bool CanReadType(Type type)
   {
       if (type == typeof(byte[])) return true;

       return false;
   }
}
}
