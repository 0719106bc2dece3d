/*
 * Stand-in for Windows CNG, compiled only when the build is not on Windows (see Lanritra.csproj),
 * because Mono has no working CngKey, ECDsaCng or ECDiffieHellmanCng. It holds just the members
 * that Data.cs calls and hands the work to BouncyCastle: P-256 keys in the CNG blob layouts
 * (magic, key length 32, X, Y and d for private blobs), ECDSA verification of a 64-byte r||s
 * signature over SHA-256, and ECDH with the Hash derivation, SHA-256 over SecretPrepend and the
 * shared X coordinate.
 */
namespace System.Security.Cryptography {
 using System.IO;
 using System.Linq;
 using Org.BouncyCastle.Asn1.X9;
 using Org.BouncyCastle.Crypto.Agreement;
 using Org.BouncyCastle.Crypto.Generators;
 using Org.BouncyCastle.Crypto.Parameters;
 using Org.BouncyCastle.Crypto.Signers;
 using Org.BouncyCastle.Security;
 using BigInteger=Org.BouncyCastle.Math.BigInteger;
 using BigIntegers=Org.BouncyCastle.Utilities.BigIntegers;
 internal sealed class CngAlgorithm {
  internal static readonly CngAlgorithm Sha256=new(),ECDsaP256=new(),ECDiffieHellmanP256=new();
 }
 internal sealed class CngKeyBlobFormat {
  internal static readonly CngKeyBlobFormat EccPublicBlob=new(),EccPrivateBlob=new();
 }
 internal enum ECDiffieHellmanKeyDerivationFunction{Hash}
 internal sealed class CngKey:IDisposable {
  // Little-endian "ECS1", "ECS2", "ECK1" and "ECK2": ECDSA and ECDH P-256, public and private.
  const uint DsaPublic=0x31534345,DsaPrivate=0x32534345,DhPublic=0x314B4345,DhPrivate=0x324B4345;
  internal static readonly ECDomainParameters Curve=new(ECNamedCurveTable.GetByName("P-256"));
  internal readonly ECPublicKeyParameters PublicKey;internal readonly ECPrivateKeyParameters PrivateKey;internal CngAlgorithm Algorithm{get;}
  internal CngKey(ECPublicKeyParameters publicKey,ECPrivateKeyParameters privateKey,CngAlgorithm algorithm){PublicKey=publicKey;PrivateKey=privateKey;Algorithm=algorithm;}
  /// <summary>
  /// Accepts a public blob only as EccPublicBlob and a private blob only as EccPrivateBlob, and a
  /// point that is not on P-256 throws CryptographicException as CNG does.
  /// </summary>
  internal static CngKey Import(byte[] keyBlob,CngKeyBlobFormat format){var isPrivate=format==CngKeyBlobFormat.EccPrivateBlob;var magic=keyBlob.Length>=8?BitConverter.ToUInt32(keyBlob,0):0;if(keyBlob.Length!=(isPrivate?104:72)||BitConverter.ToUInt32(keyBlob,4)!=32||magic!=(isPrivate?DsaPrivate:DsaPublic)&&magic!=(isPrivate?DhPrivate:DhPublic))throw new CryptographicException("Unsupported ECC key blob.");try{var point=Curve.Curve.CreatePoint(Number(keyBlob,8),Number(keyBlob,40));return new CngKey(new ECPublicKeyParameters(point,Curve),isPrivate?new ECPrivateKeyParameters(Number(keyBlob,72),Curve):null,magic==DhPublic||magic==DhPrivate?CngAlgorithm.ECDiffieHellmanP256:CngAlgorithm.ECDsaP256);}catch(ArgumentException error){throw new CryptographicException(error.Message);}}
  static BigInteger Number(byte[] blob,int offset){return new BigInteger(1,blob,offset,32);}
  internal byte[] Export(CngKeyBlobFormat format){var isPrivate=format==CngKeyBlobFormat.EccPrivateBlob;if(isPrivate&&PrivateKey==null)throw new CryptographicException("No private key.");var dh=Algorithm==CngAlgorithm.ECDiffieHellmanP256;var q=PublicKey.Q.Normalize();var blob=BitConverter.GetBytes(isPrivate?(dh?DhPrivate:DsaPrivate):(dh?DhPublic:DsaPublic)).Concat(BitConverter.GetBytes(32)).Concat(BigIntegers.AsUnsignedByteArray(32,q.AffineXCoord.ToBigInteger())).Concat(BigIntegers.AsUnsignedByteArray(32,q.AffineYCoord.ToBigInteger()));return (isPrivate?blob.Concat(BigIntegers.AsUnsignedByteArray(32,PrivateKey.D)):blob).ToArray();}
  public void Dispose(){}
 }
 internal sealed class ECDsaCng:IDisposable {
  readonly CngKey key;internal CngAlgorithm HashAlgorithm{get;set;}
  internal ECDsaCng(CngKey key){this.key=key;}
  internal bool VerifyData(byte[] data,byte[] signature){if(HashAlgorithm!=CngAlgorithm.Sha256)throw new NotSupportedException();if(signature.Length!=64)return false;var signer=new ECDsaSigner();signer.Init(false,key.PublicKey);using(var sha=SHA256.Create())return signer.VerifySignature(sha.ComputeHash(data),new BigInteger(1,signature,0,32),new BigInteger(1,signature,32,32));}
  public void Dispose(){}
 }
 internal sealed class ECDiffieHellmanCng:IDisposable {
  internal CngKey Key{get;}internal ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction{get;set;}internal CngAlgorithm HashAlgorithm{get;set;}internal byte[] SecretPrepend{get;set;}
  /// <summary>
  /// Makes a new P-256 key pair; only a key size of 256 is supported.
  /// </summary>
  internal ECDiffieHellmanCng(int keySize){if(keySize!=256)throw new NotSupportedException();var generator=new ECKeyPairGenerator();generator.Init(new ECKeyGenerationParameters(CngKey.Curve,new SecureRandom()));var pair=generator.GenerateKeyPair();Key=new CngKey((ECPublicKeyParameters)pair.Public,(ECPrivateKeyParameters)pair.Private,CngAlgorithm.ECDiffieHellmanP256);}
  internal ECDiffieHellmanCng(CngKey key){Key=key;}
  internal byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey){if(HashAlgorithm!=CngAlgorithm.Sha256||Key.PrivateKey==null)throw new NotSupportedException();var agreement=new ECDHBasicAgreement();agreement.Init(Key.PrivateKey);var shared=BigIntegers.AsUnsignedByteArray(32,agreement.CalculateAgreement(otherPartyPublicKey.PublicKey));try{using(var sha=SHA256.Create())return sha.ComputeHash((SecretPrepend??new byte[0]).Concat(shared).ToArray());}finally{Array.Clear(shared,0,shared.Length);}}
  public void Dispose(){}
 }
}
