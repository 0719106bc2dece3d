/*
 * Handles machine activation, license checking and app installation. Data supplies hashing, ECDSA
 * signature checks, ECDH key agreement, AES-CBC, base64url codes and DPAPI storage. Installation
 * keeps a per-user P-256 key pair and gives its public half out as an install code. It then
 * accepts a vendor-signed key whose recipient hash must match that public key, and stores the key
 * with a last-active timestamp. Unpack uses the device private key and the key's sender key to
 * recover the package key, then checks the package signature and hash. Install writes the
 * executable through a verified temporary file and only then records activation and the program
 * folder.
 */
namespace Lanritra {
 using System;
 using System.IO;
 using System.Reflection;
 using System.Security.Cryptography;
 using System.Text;
 using System.Linq;
 /// <summary>
 /// Holds the stateless cryptographic, encoding and file helpers shared by Permit and Installation.
 /// </summary>
 internal static class Data {
  internal const string Product="NoteRenderer Pro";
  internal static byte[] RandomBytes(int length){byte[] value=new byte[length];using(var random=RandomNumberGenerator.Create()){random.GetBytes(value);}return value;}
  internal static byte[] Hash(byte[] data){using(var sha=SHA256.Create()){return sha.ComputeHash(data);}}
  /// <summary>
  /// Rejects empty files and files larger than maxLength before allocating, so the cast to int is
  /// always in range.
  /// </summary>
  internal static byte[] Read(string path,int maxLength){using(var f=File.OpenRead(path)){if(f.Length<=0||f.Length>maxLength)throw new InvalidDataException("Kích thước tệp không hợp lệ.");return Exact(f,(int)f.Length);}}
  /// <summary>
  /// A single Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive
  /// and treats an early zero as truncated input.
  /// </summary>
  internal static byte[] Exact(Stream stream,int count){var value=new byte[count];var offset=0;while(offset<count){var n=stream.Read(value,offset,count-offset);if(n==0)throw new InvalidDataException("Thiếu dữ liệu.");offset+=n;}return value;}
  /// <summary>
  /// Writes to a unique temporary file in the target folder and flushes it to disk before renaming
  /// it over the target. With replace false, File.Move throws IOException if the target already
  /// exists. The finally block removes the temporary file whenever the rename did not happen.
  /// </summary>
  internal static void Write(string path,byte[] data,bool replace){var folder=Path.GetDirectoryName(Path.GetFullPath(path));Directory.CreateDirectory(folder);var temp=Path.Combine(folder,Guid.NewGuid().ToString("N")+".tmp");using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(data,0,data.Length);f.Flush(true);}try{if(replace&&File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// The verification key is an embedded resource that must be exactly one 72-byte ECC public blob
  /// (an 8-byte header plus 32-byte X and Y for P-256).
  /// </summary>
  internal static byte[] PublicKey(){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanritra.issuer")){if(stream==null||stream.Length!=72)throw new InvalidDataException("Thiếu khóa xác minh của lanritra.");return Exact(stream,72);}}
  /// <summary>
  /// Accepts only a 64-byte raw r||s signature over the SHA-256 of message.
  /// </summary>
  internal static bool Verify(byte[] issuer,byte[] message,byte[] signature){using(var key=CngKey.Import(issuer,CngKeyBlobFormat.EccPublicBlob))using(var ecdsa=new ECDsaCng(key){HashAlgorithm=CngAlgorithm.Sha256})return signature.Length==64&&ecdsa.VerifyData(message,signature);}
  /// <summary>
  /// Derives a 32-byte key as SHA-256 over a fixed label prepended to the ECDH shared secret, so
  /// both sides must use the same label.
  /// </summary>
  internal static byte[] Secret(byte[] privateKey,byte[] recipient){using(var own=CngKey.Import(privateKey,CngKeyBlobFormat.EccPrivateBlob))using(var other=CngKey.Import(recipient,CngKeyBlobFormat.EccPublicBlob))using(var ecdh=new ECDiffieHellmanCng(own){KeyDerivationFunction=ECDiffieHellmanKeyDerivationFunction.Hash,HashAlgorithm=CngAlgorithm.Sha256,SecretPrepend=Encoding.ASCII.GetBytes("lanritra/nrpro/key-v1")})return ecdh.DeriveKeyMaterial(other);}
  /// <summary>
  /// Only 32-byte keys and 16-byte IVs pass. Decrypting with a wrong key usually fails PKCS7
  /// padding with a CryptographicException instead of returning garbage.
  /// </summary>
  internal static byte[] Transform(byte[] secret,byte[] iv,byte[] data,bool encrypt){if(secret.Length!=32||iv.Length!=16)throw new InvalidDataException("Độ dài khóa hoặc IV không hợp lệ.");using(var aes=Aes.Create()){aes.KeySize=256;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.Key=secret;aes.IV=iv;using(var c=encrypt?aes.CreateEncryptor():aes.CreateDecryptor())return c.TransformFinalBlock(data,0,data.Length);}}
  internal static void Wipe(byte[] data){if(data!=null)Array.Clear(data,0,data.Length);}
  /// <summary>
  /// Produces unpadded URL-safe base64, where '+' and '/' become '-' and '_'.
  /// </summary>
  internal static string Encode(byte[] bytes){return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');}
  /// <summary>
  /// Removes all whitespace, so codes wrapped over several lines still parse. Missing '=' padding
  /// is restored, e.g. a 6-character body gets 2. The re-encode comparison rejects non-canonical
  /// text, such as stray padding or nonzero unused bits, so each byte string has exactly one
  /// accepted code.
  /// </summary>
  internal static byte[] Decode(string value,string prefix){if(string.IsNullOrWhiteSpace(value)||value.Length>2048)throw new InvalidDataException("Hãy dán đầy đủ mã cần dùng.");value=new string(value.Where(symbol=>!char.IsWhiteSpace(symbol)).ToArray());if(!value.StartsWith(prefix,StringComparison.Ordinal))throw new InvalidDataException("Mã cần bắt đầu bằng “"+prefix+"”.");value=value.Substring(prefix.Length);try{var data=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));if(Encode(data)!=value)throw new FormatException();return data;}catch(FormatException){throw new InvalidDataException("Mã bị thiếu hoặc sai ký tự. Hãy chép lại cả dòng.");}}
  /// <summary>
  /// The install code is the 72-byte public blob followed by 4 checksum bytes from its SHA-256, 76
  /// bytes in all, so copy mistakes are caught before any key use.
  /// </summary>
  internal static string Request(byte[] publicKey){return "NRM1-"+Encode(publicKey.Concat(Hash(publicKey).Take(4)).ToArray());}
  /// <summary>
  /// Checks both the checksum and that the blob imports as a P-256 ECDH key.
  /// </summary>
  internal static byte[] ReadRequest(string text){var data=Decode(text,"NRM1-");var key=data.Take(72).ToArray();if(data.Length!=76||!Hash(key).Take(4).SequenceEqual(data.Skip(72)))throw new InvalidDataException("Mã cài đặt sai hoặc bị thiếu. Hãy dùng nút chép mã trên máy cần kích hoạt.");using(var imported=CngKey.Import(key,CngKeyBlobFormat.EccPublicBlob))if(imported.Algorithm!=CngAlgorithm.ECDiffieHellmanP256)throw new InvalidDataException("Sai loại mã cài đặt.");return key;}
  /// <summary>
  /// Shortens the SHA-256 of a key to its first 6 bytes, giving 12 uppercase hex characters.
  /// </summary>
  internal static string Id(byte[] publicKey){return BitConverter.ToString(Hash(publicKey),0,6).Replace("-","");}
  /// <summary>
  /// DPAPI with CurrentUser scope, using the context string as extra entropy. Unprotect must be
  /// given the same context, or it fails with CryptographicException.
  /// </summary>
  internal static byte[] Protect(byte[] plain,string context){return ProtectedData.Protect(plain,Encoding.UTF8.GetBytes("lanritra/nrpro/"+context),DataProtectionScope.CurrentUser);}
  internal static byte[] Unprotect(byte[] encrypted,string context){return ProtectedData.Unprotect(encrypted,Encoding.UTF8.GetBytes("lanritra/nrpro/"+context),DataProtectionScope.CurrentUser);}
  internal static string LocalTime(DateTime time){return time.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss zzz",System.Globalization.CultureInfo.InvariantCulture);}
 }
 /// <summary>
 /// Holds one parsed license key: its term, UTC validity window and the material needed to unwrap
 /// the package key.
 /// </summary>
 internal sealed class Permit {
  /// <summary>
  /// Indexed by the numeric Term value in Description, so the order of these names must follow
  /// Term's numbering.
  /// </summary>
  internal static readonly string[] Names={"1 ngày","7 ngày","1 tháng","1 năm","Vĩnh viễn"};
  internal Term Duration;internal DateTime Start,End;internal byte[] Recipient,Sender,Iv,WrappedKey;internal string Text;
  /// <summary>
  /// Day and Week add fixed spans in UTC. Month and Year step in local calendar time so the local
  /// date carries over; from 31 January local, AddMonths clamps to the last day of February.
  /// </summary>
  internal static DateTime Expiry(DateTime issuedUtc,Term term){switch(term){case Term.Day:return issuedUtc.AddDays(1);case Term.Week:return issuedUtc.AddDays(7);case Term.Month:return issuedUtc.ToLocalTime().AddMonths(1).ToUniversalTime();case Term.Year:return issuedUtc.ToLocalTime().AddYears(1).ToUniversalTime();case Term.Unlimited:return DateTime.MaxValue;default:throw new InvalidDataException("Thời hạn không hợp lệ.");}}
  internal string Description{get{return Duration==Term.Unlimited?Names[(byte)Duration]:Names[(byte)Duration]+"  ·  Hết hạn "+Data.LocalTime(End);}}
  /// <summary>
  /// Allows five minutes of clock skew. A clock set behind the key's start, or behind the last
  /// stored activity, is rejected as a slow clock before expiry is checked. Unlimited keys skip
  /// every check.
  /// </summary>
  internal void Check(DateTime now,DateTime lastActive){if(Duration==Term.Unlimited)return;if(now.AddMinutes(5)<Start||now.AddMinutes(5)<lastActive)throw new InvalidDataException("Đồng hồ máy đang chậm. Hãy đồng bộ giờ Windows rồi thử lại.");if(now>=End)throw new InvalidDataException("Key đã hết hạn lúc "+Data.LocalTime(End)+". Hãy nhập key mới.");}
  /// <summary>
  /// Layout is 189 signed bytes (4 magic, 1 term, 8 start ticks, 8 end ticks, 32 recipient hash, 72
  /// sender blob, 16 IV, 48 wrapped key) plus a 64-byte signature, 253 in all. The signature is
  /// checked before any field is read. Unlimited must pair with End equal to DateTime.MaxValue and
  /// the reverse. Passing null for installation skips the recipient match.
  /// </summary>
  internal static Permit Parse(string text,byte[] issuer,byte[] installation){var data=Data.Decode(text,"NRK1-");if(data.Length!=253||!Data.Verify(issuer,data.Take(189).ToArray(),data.Skip(189).ToArray()))throw new InvalidDataException("Chữ ký key không hợp lệ. Hãy kiểm tra lại key do lanritra cấp.");var p=new Permit{Text="NRK1-"+Data.Encode(data)};using(var r=new BinaryReader(new MemoryStream(data))){if(r.ReadUInt32()!=827019854U)throw new InvalidDataException("Key không dành cho NoteRenderer Pro.");p.Duration=(Term)r.ReadByte();p.Start=new DateTime(r.ReadInt64(),DateTimeKind.Utc);p.End=new DateTime(r.ReadInt64(),DateTimeKind.Utc);p.Recipient=r.ReadBytes(32);p.Sender=r.ReadBytes(72);p.Iv=r.ReadBytes(16);p.WrappedKey=r.ReadBytes(48);}if((byte)p.Duration>4||p.End<=p.Start||(p.Duration==Term.Unlimited)!=(p.End==DateTime.MaxValue))throw new InvalidDataException("Thời hạn key không hợp lệ.");if(installation!=null&&!p.Recipient.SequenceEqual(Data.Hash(installation)))throw new InvalidDataException("Key này thuộc bản cài khác. Hãy gửi mã cài đặt hiển thị bên trên cho lanritra.");return p;}
 }
 /// <summary>
 /// Holds the per-user activation state under LocalApplicationData. Current and LastActive change
 /// only through Load, Activate, CheckSession and Install.
 /// </summary>
 internal sealed class Installation {
  internal readonly string Root,Request;internal readonly byte[] IssuerKey,Public;internal Permit Current {get;private set;}internal DateTime LastActive {get;private set;}internal string ProgramDirectory {get;private set;}internal string ProgramPath {get{return Path.Combine(ProgramDirectory,"NoteRenderer Pro.exe");}}
  string LocationFile{get{return Path.Combine(Root,"program-location.txt");}}
  /// <summary>
  /// Stores the normalized folder first and updates ProgramDirectory only after the write succeeds.
  /// </summary>
  internal void RememberProgram(string directory){var normalized=InkDesk.FolderPaths.Normalize(directory,false);Data.Write(LocationFile,Encoding.UTF8.GetBytes(normalized),true);ProgramDirectory=normalized;}
  string DevicePath{get{return Path.Combine(Root,"installation.dpapi");}}string LicensePath{get{return Path.Combine(Root,"license.dpapi");}}
  /// <summary>
  /// Ties the DPAPI entropy to the verification key's Id, so files written under a different
  /// embedded key fail to unprotect.
  /// </summary>
  string Purpose{get{return "client-v1/"+Data.Id(IssuerKey);}}
  internal static Installation Open(bool isolatedCheck=false){var localRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"lanritra","NoteRenderer Pro");return new Installation(localRoot,Data.PublicKey());}
  /// <summary>
  /// Falls back to Root when the stored location is unreadable. If no device key exists, one is
  /// generated and its exported private bytes are wiped after saving.
  /// </summary>
  internal Installation(string root,byte[] issuerKey){Root=root;IssuerKey=issuerKey;ProgramDirectory=Root;if(File.Exists(LocationFile))try{ProgramDirectory=InkDesk.FolderPaths.Normalize(Encoding.UTF8.GetString(Data.Read(LocationFile,2048)),false);}catch(InvalidDataException){ProgramDirectory=Root;}if(!File.Exists(DevicePath))using(var ecdh=new ECDiffieHellmanCng(256)){var privateKey=ecdh.Key.Export(CngKeyBlobFormat.EccPrivateBlob);try{ // Another Open may win this race after our existence check.
// Always reloads the key from disk, so a device key written by a concurrent Open is the one used.
// Public and Request come from it.
try{Data.Write(DevicePath,Data.Protect(privateKey,Purpose+"/device"),false);}catch(IOException){if(!File.Exists(DevicePath))throw;}}finally{Data.Wipe(privateKey);}}{var secret=PrivateKey();try{using(var key=CngKey.Import(secret,CngKeyBlobFormat.EccPrivateBlob))Public=key.Export(CngKeyBlobFormat.EccPublicBlob);}finally{Data.Wipe(secret);}}Request=Data.Request(Public);}
  byte[] PrivateKey(){return Data.Unprotect(Data.Read(DevicePath,8192),Purpose+"/device");}
  /// <summary>
  /// The protected record is 8 bytes of little-endian UTC ticks followed by the ASCII key text;
  /// fewer than 9 bytes means no text. Errors come back as a message and leave Current null.
  /// ArgumentOutOfRangeException comes from tick counts outside DateTime's range.
  /// </summary>
  internal string Load(DateTime now){Current=null;if(!File.Exists(LicensePath))return "";try{var e=Data.Unprotect(Data.Read(LicensePath,8192),Purpose+"/permit");if(e.Length<9)throw new InvalidDataException("Tệp kích hoạt thiếu dữ liệu.");LastActive=new DateTime(BitConverter.ToInt64(e,0),DateTimeKind.Utc);var p=Permit.Parse(Encoding.ASCII.GetString(e,8,e.Length-8),IssuerKey,Public);p.Check(now,LastActive);Current=p;return "";}catch(InvalidDataException ex){return ex.Message;}catch(CryptographicException){return "Windows không đọc được key đã lưu. Hãy nhập lại key.";}catch(ArgumentOutOfRangeException){return "Thời điểm kích hoạt không hợp lệ. Hãy nhập lại key.";}}
  /// <summary>
  /// Parses against this machine's public key and checks time, without saving anything.
  /// </summary>
  internal Permit Validate(string code,DateTime now){var permit=Permit.Parse(code,IssuerKey,Public);permit.Check(now,LastActive);return permit;}
  internal void Activate(string text,DateTime now){var permit=Validate(text,now);Persist(permit,now);Current=permit;}
  /// <summary>
  /// For timed keys, rewrites the record at most once per five minutes since LastActive, keeping
  /// the rollback mark current without writing on every call.
  /// </summary>
  internal void CheckSession(DateTime now){if(Current==null)throw new InvalidDataException("Cần kích hoạt NoteRenderer Pro.");Current.Check(now,LastActive);if(Current.Duration!=Term.Unlimited&&(now-LastActive).TotalMinutes>=5)Persist(Current,now);}
  void Persist(Permit permit,DateTime now){
   // Takes the later of now and LastActive, so the stored timestamp never moves backwards.
   var effective=now>LastActive?now:LastActive;
   var data=BitConverter.GetBytes(effective.Ticks).Concat(Encoding.ASCII.GetBytes(permit.Text)).ToArray();
   Data.Write(LicensePath,Data.Protect(data,Purpose+"/permit"),true);LastActive=effective;
  }
  /// <summary>
  /// A package is "NRP1", a 16-byte IV, a 32-byte SHA-256 of the plaintext, AES-CBC ciphertext in
  /// whole 16-byte blocks and a 64-byte signature over everything before it. The smallest is 132
  /// bytes, with one cipher block. The permit is re-parsed from its text instead of trusting the
  /// passed object's fields. ECDH between the device key and the sender blob unwraps the 32-byte
  /// package key, and the decrypted plaintext must hash to the signed value. Key material is wiped
  /// on every exit.
  /// </summary>
  internal byte[] Unpack(byte[] package,Permit permit,System.DateTime now){if(package.Length<4+16+32+16+64||package.Length>64*1024*1024||(package.Length-116)%16!=0||Encoding.ASCII.GetString(package,0,4)!="NRP1")throw new InvalidDataException("Gói cài đặt không đầy đủ.");var current=Validate(permit.Text,now);var message=new byte[package.Length-64];var signature=new byte[64];Buffer.BlockCopy(package,0,message,0,message.Length);Buffer.BlockCopy(package,message.Length,signature,0,signature.Length);if(!Data.Verify(IssuerKey,message,signature))throw new InvalidDataException("Gói cài đặt không có chữ ký hợp lệ của lanritra.");var privateKey=PrivateKey();byte[] secret=null,wrap=null;try{secret=Data.Secret(privateKey,current.Sender);wrap=Data.Transform(secret,current.Iv,current.WrappedKey,false);var encrypted=new byte[message.Length-52];Buffer.BlockCopy(message,52,encrypted,0,encrypted.Length);var plain=Data.Transform(wrap,message.Skip(4).Take(16).ToArray(),encrypted,false);if(!Data.Hash(plain).SequenceEqual(message.Skip(20).Take(32)))throw new InvalidDataException("Nội dung ứng dụng không khớp chữ ký.");return plain;}finally{Data.Wipe(wrap);Data.Wipe(secret);Data.Wipe(privateKey);}}
  internal void Install(byte[] package,string text,DateTime now,bool encryptFile=false,string destination=null){
   // Validation and decryption finish before anything touches the destination folder.
   Permit permit=Validate(text,now);string directory=InkDesk.FolderPaths.Normalize(destination??ProgramDirectory,false);string target=Path.Combine(directory,"NoteRenderer Pro.exe");byte[] app=Unpack(package,permit,now);string temporary=Path.Combine(directory,"Pro-"+Guid.NewGuid().ToString("N")+".tmp");
   try{
    Directory.CreateDirectory(directory);
    // Creates the temporary file empty so EFS can be applied before any plaintext is written to
    // it.
    using(File.Open(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
    if(encryptFile){
     // File.Encrypt can return without setting the attribute, so the attribute is checked
     // separately.
     try{File.Encrypt(temporary);if((File.GetAttributes(temporary)&FileAttributes.Encrypted)==0)throw new IOException();}
     catch(Exception ex){if(!(ex is IOException||ex is UnauthorizedAccessException||ex is NotSupportedException||ex is CryptographicException))throw;throw new InvalidDataException("Windows chưa bật được EFS ở thư mục này. Bạn có thể bỏ chọn EFS để cài tệp ứng dụng thông thường.");}
    }
    using(var f=new FileStream(temporary,FileMode.Open,FileAccess.Write,FileShare.None)){f.Write(app,0,app.Length);f.Flush(true);}
    // Reads back the written bytes and compares hashes before the file replaces the installed one.
    if(!Data.Hash(Data.Read(temporary,64*1024*1024)).SequenceEqual(Data.Hash(app)))throw new IOException("Không xác minh được tệp vừa ghi.");
    if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);
    // Replacing an existing file can leave the result unencrypted, so the attribute is checked
    // again on the target.
    if(encryptFile&&(File.GetAttributes(target)&FileAttributes.Encrypted)==0)throw new IOException("Không duy trì được EFS khi cập nhật. Hãy kiểm tra thuộc tính tệp đã cài.");
    // Activation and the remembered folder are saved only after the executable is in place, so a
    // failed install leaves both unchanged.
    Activate(permit.Text,now);
    RememberProgram(directory);
   }
   finally{Data.Wipe(app);if(File.Exists(temporary))File.Delete(temporary);}
  }
 }
}
