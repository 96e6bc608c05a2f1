/*
 * Keeps a per-user, hardware-bound activation record and uses it to activate and periodically
 * validate a license key against an HTTPS service whose signed receipts are checked locally.
 * ActivationStore encrypts the record with DPAPI and ties it to a hash of the motherboard UUID
 * that HardwareIdentity reads from the firmware's raw table. LicenseClient loads that record once
 * at construction, sends the device id and a fresh challenge with each request, and only persists
 * a new activation token after the receipt verifies. Each verified receipt becomes a LicenseLease
 * that counts down on the monotonic stopwatch instead of the wall clock.
 */
using System;using System.Diagnostics;using System.IO;using System.IO.Compression;using System.Linq;using System.Net.Http;using System.Net.Http.Json;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.Json.Serialization;using System.Threading;using System.Threading.Tasks;
namespace RenviRex.Licensing
{
/// <summary>
/// An empty ActivationToken means the device has not activated yet; an empty HardwareId marks a
/// record saved before hardware binding and is filled in by Load.
/// </summary>
public sealed record LocalActivation(string DeviceId,string ActivationToken="",string HardwareId="");
public sealed class ActivationStore
{
    /// <summary>
    /// Extra DPAPI entropy; Protect and Unprotect must use the same bytes, so changing this makes
    /// every saved record unreadable.
    /// </summary>
    static readonly byte[] Entropy=Encoding.UTF8.GetBytes("RenviRex.License.v1");
    string directory;Func<string> hardwareIdentity;bool allowHardwareRefresh;readonly string path;
    public ActivationStore(string directory, Func<string>? hardwareIdentity=null, bool allowHardwareRefresh=false){this.directory=directory;this.hardwareIdentity=hardwareIdentity;this.allowHardwareRefresh=allowHardwareRefresh;path=System.IO.Path.Combine(this.directory,"activation.dat");}
    public LocalActivation Load()
    {
        // Reading the hardware id first means an unreadable or malformed id fails before any file
        // is touched or created.
        string device=(hardwareIdentity??HardwareIdentity.Read)();
        if(!LicenseCrypto.IsToken(device))throw new IOException("Hardware identity is invalid.");
        if(!File.Exists(path)){var created=new LocalActivation(device,"",device);Save(created);return created;}
        // Anything over 32 KiB is rejected before decryption so an oversized file is never read
        // into memory.
        if(new FileInfo(path).Length>32*1024)throw new IOException("Activation data is invalid.");
        byte[] plain;
        try{plain=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);}
        catch(CryptographicException) when(allowHardwareRefresh){var replacement=new LocalActivation(device,"",device);Save(replacement);return replacement;}
        try
        {
            var state=JsonSerializer.Deserialize<LocalActivation>(plain,LicenseCrypto.Json)??throw new IOException("Activation data is empty.");
            if(!LicenseCrypto.IsToken(state.DeviceId)||(state.ActivationToken!=""&&!LicenseCrypto.IsToken(state.ActivationToken)))throw new IOException("Activation data is invalid.");
            if(state.HardwareId!=""&&state.HardwareId!=device)
            {
                // When refresh is allowed, a record from other hardware is discarded and replaced
                // with an unactivated one, so the key must be activated again.
                if(!allowHardwareRefresh)throw new IOException("This activation belongs to different hardware. Contact the app owner to transfer your license.");
                var replacement=new LocalActivation(device,"",device);Save(replacement);return replacement;
            }
            if(state.HardwareId=="")
            {
                // The DeviceId switches to the hardware hash only while no token exists, because
                // an issued token stays paired with the DeviceId it was activated under.
                state=state with{HardwareId=device,DeviceId=state.ActivationToken==""?device:state.DeviceId};
                Save(state);
            }
            return state;
        }
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    public void Save(LocalActivation state)
    {
        Directory.CreateDirectory(directory);
        var plain=JsonSerializer.SerializeToUtf8Bytes(state,LicenseCrypto.Json);
        // Writing to a uniquely named temp file and then moving it over the target means a failed
        // write never leaves a half-written activation.dat.
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {var encrypted=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser);File.WriteAllBytes(temp,encrypted);File.Move(temp,path,true);}
        finally{CryptographicOperations.ZeroMemory(plain);if(File.Exists(temp))File.Delete(temp);}
    }
}
internal static class HardwareIdentity
{
 [DllImport("kernel32.dll",SetLastError=true)] static extern uint GetSystemFirmwareTable(uint provider,uint table,byte[]? buffer,uint size);
 public static string Read()
 {
   const uint rsmb=0x52534D42;const uint raw=0;
   uint required=GetSystemFirmwareTable(rsmb,raw,null,0);
   if(required<8||required>1024*1024)throw Unavailable();
   var table=new byte[required];if(GetSystemFirmwareTable(rsmb,raw,table,required)!=required)throw Unavailable();
   // The first 8 bytes are a header whose 32-bit value at offset 4 gives the length of the
   // structure data, so end marks where that data stops.
   int end=checked(8+(int)BitConverter.ToUInt32(table,4));
   if(end>table.Length)throw Unavailable();
   // Each structure has a formatted part of table[p+1] bytes followed by strings ending in two
   // zero bytes; the loop step of 2 skips that terminator.
   for(int p=8;p+4<=end;p+=2)
   {
     int length=table[p+1];
     if(length<4||p+length>end)throw Unavailable();
     // Structure type 1 with a formatted length of at least 0x18 holds a 16-byte UUID at offset 8,
     // which is hashed rather than returned raw.
     if(table[p]==1&&length>=0x18)
     {
       var uuid=table.AsSpan(p+8,16).ToArray();
       // All-zero or all-0xFF UUIDs are treated as absent, so devices reporting them cannot
       // activate.
       if(uuid.All(b=>b==0)||uuid.All(b=>b==255))throw Unavailable();
       return LicenseCrypto.Hash("RenviRex.Hardware.v1|"+Convert.ToHexString(uuid));
     }
     p+=length;
     // Scans the string area until two consecutive zero bytes, leaving p on the first of them.
     for(;p+1<end&&(table[p]!=0||table[p+1]!=0);p++){}
   }
   throw Unavailable();
 }
 static IOException Unavailable()=>new("The motherboard hardware ID could not be read. Contact the app owner for assistance.");
}
public sealed class ActivationRejectedException : Exception { public ActivationRejectedException() : base("Key is invalid, expired, revoked or already activated elsewhere."){} }
public sealed class LicenseUpdateRequiredException : IOException { public LicenseUpdateRequiredException() : base("This Fenlalio version is no longer supported. Install the latest signed release."){} }
public sealed class LicenseClient : IDisposable
{
 const string DefaultServer="https://api.activation-service.example/";
 const string PublicKeyPem="-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAuQU+po0KiH2q/P+Iy+wuqga8Qr9\ndwYJXgxR3v2r8Hm3c1cQIoIf+pLFEOIK10njoRldQfsYNaFW1Bgb8C8rRA==\n-----END PUBLIC KEY-----";
 readonly HttpClient http;readonly string publicKey;readonly ActivationStore store;readonly string? expectedClientVersion;LocalActivation state;
 public bool HasActivation=>state.ActivationToken.Length>0;
 internal LocalActivation Activation=>state;
 internal Uri Server=>http.BaseAddress!;
 internal Func<CancellationToken,Task<LicenseLease>>? DiscordValidation{get;set;}
 /// <summary>
 /// Builds a lease from a receipt obtained elsewhere, applying the same device, challenge and
 /// version checks as the HTTP paths.
 /// </summary>
 internal LicenseLease VerifyDiscord(SignedReceipt receipt,string challenge,TimeSpan elapsed)=>new(LicenseCrypto.Verify(receipt,publicKey,state.DeviceId,challenge,expectedClientVersion),elapsed);
 public LicenseClient(Uri server,string publicKeyPem,ActivationStore activationStore,bool requireVersionedReceipts=false)
 {
  // Plain HTTP is accepted only for loopback hosts.
  if(server.Scheme!=Uri.UriSchemeHttps&&!(server.Scheme==Uri.UriSchemeHttp&&server.IsLoopback))throw new ArgumentException("Activation requires HTTPS, except localhost testing.");
  if(server.UserInfo.Length!=0||server.Query.Length!=0||server.Fragment.Length!=0)throw new ArgumentException("Invalid license server URL.");
  using var verifier=ECDsa.Create();verifier.ImportFromPem(publicKeyPem);
  // Only 256-bit ECDSA keys pass; the PEM is kept as text and re-imported inside
  // LicenseCrypto.Verify.
  if(verifier.KeySize!=256)throw new ArgumentException("A P-256 verification key is required.");
  // Loading here means hardware or storage errors surface from the constructor.
  publicKey=publicKeyPem;store=activationStore;state=store.Load();expectedClientVersion=requireVersionedReceipts?AppUpdater.CurrentVersion:null;
  // The base address is normalised to end in one slash so relative paths like v1/activate append
  // to it instead of replacing its last segment; redirects are disabled and responses are capped
  // at 32 KiB.
  http=new(new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=new(server.ToString().TrimEnd('/')+"/"),Timeout=TimeSpan.FromSeconds(12),MaxResponseContentBufferSize=32*1024};
  http.DefaultRequestHeaders.UserAgent.ParseAdd("RenviRex/1.0 LicenseClient");
  http.DefaultRequestHeaders.Add("X-Fenlalio-Version",AppUpdater.CurrentVersion);
 }
 public static LicenseClient CreateDefault()
 {
  if(string.IsNullOrWhiteSpace(DefaultServer)||string.IsNullOrWhiteSpace(PublicKeyPem))throw new InvalidOperationException("The activation service is not configured for this build. Contact the app owner.");
  return new(new Uri(DefaultServer),PublicKeyPem,new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenviRex","Licensing"),allowHardwareRefresh:true),true);
 }
 public async Task<LicenseLease> ActivateAsync(string key,CancellationToken token)
 {
  string challenge=LicenseCrypto.RandomToken();var watch=Stopwatch.StartNew();
  // Keys are trimmed and upper-cased, so " abcd-1234 " is sent as "ABCD-1234".
  using var response=await http.PostAsJsonAsync("v1/activate",new ActivateRequest(key.Trim().ToUpperInvariant(),state.DeviceId,challenge),token);
  CheckResponse(response);var activation=await response.Content.ReadFromJsonAsync<ActivationResponse>(LicenseCrypto.Json,token)??throw new IOException("Activation response was empty.");
  var data=LicenseCrypto.Verify(activation.Receipt,publicKey,state.DeviceId,challenge,expectedClientVersion);
  if(!LicenseCrypto.IsToken(activation.ActivationToken))throw new CryptographicException("Invalid activation credential.");
  // The token is stored only after both the receipt and the token format check pass, so a rejected
  // response leaves the saved state unchanged.
  state=state with{ActivationToken=activation.ActivationToken};store.Save(state);
  return new LicenseLease(data,watch.Elapsed);
 }
 public async Task<LicenseLease> ValidateAsync(CancellationToken token)
 {
  // When set, this delegate replaces HTTP validation entirely, including the activation check
  // below.
  if(DiscordValidation!=null)return await DiscordValidation(token);
  if(!HasActivation)throw new ActivationRejectedException();
  string challenge=LicenseCrypto.RandomToken();var watch=Stopwatch.StartNew();
  using var response=await http.PostAsJsonAsync("v1/validate",new ValidateRequest(state.ActivationToken,state.DeviceId,challenge),token);
  CheckResponse(response);
  var receipt=await response.Content.ReadFromJsonAsync<SignedReceipt>(LicenseCrypto.Json,token)??throw new IOException("Validation response was empty.");
  return new LicenseLease(LicenseCrypto.Verify(receipt,publicKey,state.DeviceId,challenge,expectedClientVersion),watch.Elapsed);
 }
 static void CheckResponse(HttpResponseMessage response)
 {
  // HTTP 426 means the client version is refused; 400, 401 and 403 become a rejection; any other
  // non-success status throws HttpRequestException.
  if(response.StatusCode==System.Net.HttpStatusCode.UpgradeRequired)throw new LicenseUpdateRequiredException();
  if(response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new ActivationRejectedException();
  response.EnsureSuccessStatusCode();
 }
 public void Dispose()=>http.Dispose();
}
public sealed class LicenseLease
{
 readonly long start;readonly TimeSpan duration;readonly TimeSpan? licenseDuration;
 /// <summary>
 /// Request time is subtracted so the lease cannot outlast the server's window: issued 10:00, lease
 /// expiring 10:15, and a 2-second round trip give 14 min 58 s from construction.
 /// </summary>
 public LicenseLease(ReceiptData data,TimeSpan requestElapsed){start=Stopwatch.GetTimestamp();duration=data.LeaseExpiresAt-data.IssuedAt-requestElapsed;licenseDuration=data.LicenseExpiresAt is {} expiry?expiry-data.IssuedAt-requestElapsed:null;Data=data;}
 public ReceiptData Data{get;}
 public bool IsValid=>Stopwatch.GetElapsedTime(start)<duration;
 /// <summary>
 /// Null when the receipt carries no license expiry; it can go negative once that time has passed.
 /// </summary>
 internal TimeSpan? LicenseTimeRemaining{get{var length=licenseDuration;var elapsed=Stopwatch.GetElapsedTime(start);return length is {} value?value-elapsed:null;}}
}
public sealed record IssueRequest(string Term,int Count=1);
public sealed record IssuedKey(Guid Id,string Key,string Term);
public sealed record ActivateRequest(string Key,string DeviceId,string Challenge);
public sealed record ValidateRequest(string ActivationToken,string DeviceId,string Challenge);
}
