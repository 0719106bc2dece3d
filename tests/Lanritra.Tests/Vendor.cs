/*
 * Test-only issuer: a P-256 key pair made here that signs NRK1 keys and NRP1 packages in the
 * layouts described above Permit.Parse and Installation.Unpack. The shipped issuer file is not
 * used, since nobody has its private half.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Lanritra;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigIntegers=Org.BouncyCastle.Utilities.BigIntegers;

namespace Lanritra.Tests;

sealed class Vendor {
 static readonly ECDomainParameters Curve=new(ECNamedCurveTable.GetByName("P-256"));
 readonly ECPrivateKeyParameters signing;
 /// <summary>The 72-byte "ECS1" public blob that Installation takes as its issuer key.</summary>
 internal readonly byte[] Public;
 internal Vendor(){var pair=NewPair();signing=(ECPrivateKeyParameters)pair.Private;Public=Blob("ECS1",(ECPublicKeyParameters)pair.Public,null);}
 static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair NewPair(){var generator=new ECKeyPairGenerator();generator.Init(new ECKeyGenerationParameters(Curve,new SecureRandom()));return generator.GenerateKeyPair();}
 static byte[] Blob(string magic,ECPublicKeyParameters key,ECPrivateKeyParameters secret){var q=key.Q.Normalize();var blob=Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(32)).Concat(BigIntegers.AsUnsignedByteArray(32,q.AffineXCoord.ToBigInteger())).Concat(BigIntegers.AsUnsignedByteArray(32,q.AffineYCoord.ToBigInteger()));return (secret==null?blob:blob.Concat(BigIntegers.AsUnsignedByteArray(32,secret.D))).ToArray();}
 byte[] Sign(byte[] message){var signer=new ECDsaSigner();signer.Init(true,signing);var rs=signer.GenerateSignature(Data.Hash(message));return message.Concat(BigIntegers.AsUnsignedByteArray(32,rs[0])).Concat(BigIntegers.AsUnsignedByteArray(32,rs[1])).ToArray();}
 /// <summary>An NRK1 key for the install whose public blob is given, wrapping packageKey for it.</summary>
 internal string Key(byte[] installation,Term term,DateTime start,DateTime end,byte[] packageKey){
  var pair=NewPair();var sender=(ECPublicKeyParameters)pair.Public;var iv=Data.RandomBytes(16);
  var wrapped=Data.Transform(Data.Secret(Blob("ECK2",sender,(ECPrivateKeyParameters)pair.Private),installation),iv,packageKey,true);
  var data=new MemoryStream();using(var w=new BinaryWriter(data)){w.Write(827019854U);w.Write((byte)term);w.Write(start.Ticks);w.Write(end.Ticks);w.Write(Data.Hash(installation));w.Write(Blob("ECK1",sender,null));w.Write(iv);w.Write(wrapped);}
  return "NRK1-"+Data.Encode(Sign(data.ToArray()));
 }
 /// <summary>An NRP1 package of plain, encrypted with packageKey.</summary>
 internal byte[] Package(byte[] plain,byte[] packageKey){var iv=Data.RandomBytes(16);return Sign(Encoding.ASCII.GetBytes("NRP1").Concat(iv).Concat(Data.Hash(plain)).Concat(Data.Transform(packageKey,iv,plain,true)).ToArray());}
}
