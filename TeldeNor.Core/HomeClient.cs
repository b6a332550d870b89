/*
 * Wraps the server's HTTP API for device-authorization sign-in and for the calls made after it.
 * BeginAsync creates a PKCE verifier, requests a device authorization and checks the returned link
 * and codes. WaitAsync then polls with that verifier until tokens arrive or the code expires. The
 * access token goes as a Bearer header on the profile, sync, folder and revoke calls, and
 * RefreshAsync trades the refresh token for a new pair. Every request passes through SendAsync,
 * which caps response size and time and turns error responses into HomeApiException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace TeldeNor.Core;
public sealed class HomeClient {
   static readonly Uri Origin=new("https://home.jalmetor.example/");
   static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower};
   /// <summary>
   /// Redirects are not followed, so a 3xx reply fails IsSuccessStatusCode and becomes an http_3xx
   /// error. Cookies are off, so no cookie state carries between calls.
   /// </summary>
   static readonly HttpClient SharedHttp=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(18)};
   readonly HttpClient http;
   const string Cloud="api/v1/cloud-storage/", App=Cloud+"teldenor/";
   public static Uri CloudPage{get;}=new("https://home.jalmetor.example/cloud?teldenor=files");
   /// <summary>
   /// A supplied client replaces the shared one, which lets tests intercept requests.
   /// </summary>
   public HomeClient(HttpClient? testHttp=null)=>http=testHttp??SharedHttp;
   public async Task<HomeAuthorization> BeginAsync(string platform,string deviceName,CancellationToken ct){
      if(platform!="windows"&&platform!="android")throw new ArgumentOutOfRangeException(nameof(platform));
      // 48 random bytes encode to a 64-character verifier. The challenge is the 32-byte SHA-256 of
      // its ASCII, which encodes to 43 characters.
      var verifier=Web64(RandomNumberGenerator.GetBytes(48));
      using var request=Post(Cloud+"device-authorizations",new{client_id="jalmetor.teldenor."+platform,device_name=deviceName,platform,scopes=new[]{"teldenor.sync"},code_challenge=Web64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),code_challenge_method="S256"});
      var f=await SendAsync<Flow>(request,ct).ConfigureAwait(false);
      // The link is accepted only as https on Origin's host and default port, with no user info or
      // fragment and that exact path. The codes, lifetime and interval must also fall in the
      // ranges shown, or the flow is rejected.
      if(!Uri.TryCreate(f.VerificationUriComplete,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.Host!=Origin.Host||!uri.IsDefaultPort||uri.UserInfo.Length>0||uri.Fragment.Length>0||uri.AbsolutePath!="/cloud/devices/activate"||f.UserCode?.Length!=9||f.DeviceCode is not{Length:>=20 and <=300}||f.ExpiresIn is <=0 or >1800||f.Interval is <3 or >30)throw new IOException("Home вернул неподходящее подтверждение.");
      // EndsAt is counted from the local clock when the reply arrives.
      return new(uri,f.UserCode,f.DeviceCode,verifier,f.Interval,DateTimeOffset.UtcNow.AddSeconds(f.ExpiresIn));
   }
   public async Task<HomeTokens> WaitAsync(HomeAuthorization auth,CancellationToken ct){
      // Each slow_down adds 5 seconds, capped at 30; for example, an interval of 12 becomes 17,
      // 22, 27 and then 30.
      var delay=auth.Interval;
      while(DateTimeOffset.UtcNow<auth.EndsAt){
         // The delay comes before every poll, including the first, and cancelling ct ends the wait
         // by throwing.
         await Task.Delay(TimeSpan.FromSeconds(delay),ct).ConfigureAwait(false);
         using var request=Post(Cloud+"device-authorizations/token",new{device_code=auth.DeviceCode,code_verifier=auth.Verifier});
         try{
            var r=await SendAsync<TokenExchange>(request,ct).ConfigureAwait(false);
            // The grant must hold exactly the single teldenor.sync scope.
            if(r.Scopes==null||r.Scopes.Count!=1||r.Scopes[0]!="teldenor.sync")throw new IOException("Home выдал неожиданные права.");
            return Validate(r.AccessToken,r.RefreshToken,r.ExpiresAt,r.RefreshExpiresAt);
         }catch(HomeApiException ex) when(ex.Code is"authorization_pending"or"slow_down"){if(ex.Code=="slow_down")delay=Math.Min(30,delay+5);}
         catch(HomeApiException ex) when(ex.Code=="expired_token"){break;}
      }
      // Reached when EndsAt passes or the server reports expired_token. Any other HomeApiException
      // code escapes the loop directly.
      throw new TimeoutException("Срок кода истёк. Запросите новый.");
   }
   public async Task<HomeTokens> RefreshAsync(string refresh,CancellationToken ct){
      using var request=Post("api/v1/auth/refresh",new{refresh_token=refresh});
      // The refresh reply maps straight onto HomeTokens without a scope check, but it gets the
      // same token checks.
      var r=await SendAsync<HomeTokens>(request,ct).ConfigureAwait(false);
      return Validate(r.AccessToken,r.RefreshToken,r.ExpiresAt,r.RefreshExpiresAt);
   }
   public async Task<HomeProfile> ProfileAsync(string token,CancellationToken ct){
      using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(Origin,App+"me"));
      request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
      var r=await SendAsync<HomeProfile>(request,ct).ConfigureAwait(false);
      // Guid.Empty is how a missing or unparsed account id shows up after deserialization.
      if(r.AccountId==Guid.Empty)throw new IOException("Home не вернул аккаунт.");
      return r;
   }
   public async Task<HomeSenderProfile> SenderProfileAsync(string token,string? update,CancellationToken ct){
      // A null update reads the profile with GET; otherwise PUT sends it as sender_name.
      using var request=new HttpRequestMessage(update==null?HttpMethod.Get:HttpMethod.Put,new Uri(Origin,App+"profile"));
      request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
      if(update!=null)request.Content=JsonContent.Create(new{sender_name=update},options:Json);
      var r=await SendAsync<HomeSenderProfile>(request,ct).ConfigureAwait(false);
      return new(SenderIdentity.Field(r.SenderName),SenderIdentity.Field(r.SuggestedName));
   }
   public async Task<IReadOnlyList<CloudCard>> SyncAsync(string token,IReadOnlyList<CloudCard> cards,CancellationToken ct){
      using var request=Post(App+"connections",new{cards});
      request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
      var r=await SendAsync<Connections>(request,ct).ConfigureAwait(false);
      // More than 24 returned cards counts as a bad reply.
      if(r.Cards==null||r.Cards.Count>24)throw new IOException("Home вернул неподходящий список.");
      return r.Cards;
   }
   public async Task PrepareFolderAsync(string token,CancellationToken ct){
      using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(Origin,App+"folder"));
      request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
      // The parsed body is discarded; the call only succeeds or throws through SendAsync.
      await SendAsync<JsonElement>(request,ct).ConfigureAwait(false);
   }
   public async Task RevokeAsync(string token,CancellationToken ct){
      using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(Origin,"api/v1/auth/logout"));
      request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
      await SendAsync<JsonElement>(request,ct).ConfigureAwait(false);
   }
   /// <summary>
   /// Paths resolve against Origin, and the body is serialized with the snake_case web options.
   /// </summary>
   static HttpRequestMessage Post<T>(string path,T body)=>new(HttpMethod.Post,new Uri(Origin,path)){Content=JsonContent.Create(body,options:Json)};

   async Task<T> SendAsync<T>(HttpRequestMessage request,CancellationToken ct){
      // The linked source stops the exchange on either caller cancellation or 18 seconds,
      // including reading the body after the headers arrive.
      using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(18));
      using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
      await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
      var buffer=new byte[32*1024+1];
      // The buffer is one byte over 32 KiB, and ReadAtLeastAsync stops at a full buffer or end of
      // stream. A 500-byte body gives 500, while a 40000-byte body gives 32769, which marks it as
      // too large.
      var length=await stream.ReadAtLeastAsync(buffer.AsMemory(),buffer.Length,false,timeout.Token).ConfigureAwait(false);
      if(!response.IsSuccessStatusCode){
         var code="http_"+(int)response.StatusCode;
         if(length<buffer.Length){
            // Любая иная нагрузка ошибки (в т.ч. FastAPI-список pydantic) — http_NNN;
            // исключения JSON не даём просочиться за тип ошибки Home.
            try{var e=JsonSerializer.Deserialize<ApiError>(buffer.AsSpan(0,length),Json);code=e?.Detail??e?.Error??code;}catch(JsonException){}
         }
         // The code is detail, else error, else the status; for example, a 429 with no JSON body
         // yields "http_429".
         throw new HomeApiException(response.StatusCode,code);
      }
      // This size check comes after error handling, so an oversized error body still yields
      // HomeApiException.
      if(length==buffer.Length)throw new IOException("Ответ Home слишком большой.");
      // A JSON null body deserializes to null and is rejected here.
      return JsonSerializer.Deserialize<T>(buffer.AsSpan(0,length),Json)??throw new IOException("Home вернул пустой ответ.");
   }
   static HomeTokens Validate(string access,string refresh,DateTimeOffset expires,DateTimeOffset refreshExpires){
      // Both tokens must be 20 to 1024 characters long, the access expiry must be in the future,
      // and the refresh expiry must be strictly later than it.
      if(access is not{Length:>=20 and <=1024}||refresh is not{Length:>=20 and <=1024}||expires<=DateTimeOffset.UtcNow||refreshExpires<=expires)throw new IOException("Home вернул неподходящие ключи.");
      return new(access,refresh,expires,refreshExpires);
   }
   /// <summary>
   /// Base64url without padding, as PKCE requires.
   /// </summary>
   static string Web64(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
   /// <summary>
   /// The snake_case policy maps these properties to fields such as verification_uri_complete.
   /// </summary>
   sealed record Flow(string DeviceCode,string UserCode,string VerificationUriComplete,int ExpiresIn,int Interval);
   sealed record TokenExchange(string AccessToken,string RefreshToken,DateTimeOffset ExpiresAt,DateTimeOffset RefreshExpiresAt,List<string> Scopes);
   sealed record Connections(List<CloudCard> Cards);
   sealed record ApiError(string? Detail,string? Error);
}
