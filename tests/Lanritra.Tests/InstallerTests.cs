/*
 * These tests drive Installation against a temp folder of its own, with a fresh Vendor as issuer,
 * through each installer job: reading the embedded data, making the install code, validating and
 * activating keys, and installing a package. Test parallelization is off for the assembly because
 * tests change Environment.CurrentDirectory, which the whole process shares. Dispose puts the
 * starting directory back and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using InkDesk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace Lanritra.Tests;

/// <summary>
/// One test a job of the installer, through Installation as Main and the Activation window use it.
/// </summary>
public class InstallerTests : IDisposable {
 /// <summary>
 /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder and
 /// starts with no saved state.
 /// </summary>
 readonly string root=Path.Combine(Path.GetTempPath(),"lanritra-"+Guid.NewGuid().ToString("N"));
 readonly Vendor vendor=new();
 readonly DateTime now=DateTime.UtcNow;
 readonly byte[] packageKey=Data.RandomBytes(32);
 /// <summary>
 /// Static, so it holds the directory from before any test changed it.
 /// </summary>
 static readonly string start=Environment.CurrentDirectory;
 public void Dispose(){Environment.CurrentDirectory=start;if(Directory.Exists(root))Directory.Delete(root,true);}
 /// <summary>
 /// The key is valid from an hour ago for 365 days, so a check at now is past its start. It is
 /// signed by this instance's vendor.
 /// </summary>
 string Key(Installation install)=>vendor.Key(install.Public,Term.Year,now.AddHours(-1),now.AddDays(365),packageKey);
 /// <summary>
 /// IsType needs exactly InvalidDataException, and fails when nothing was thrown, because
 /// Record.Exception then returns null.
 /// </summary>
 static string Error(Action action)=>Assert.IsType<InvalidDataException>(Record.Exception(action)).Message;

 [Fact]
 public void Start_reads_the_embedded_issuer_key_and_program_package(){
  Assert.Equal(72,Data.PublicKey().Length);
  // From bin/<config>/<framework>/ under tests/Lanritra.Tests, five levels up is the folder that
  // holds src.
  Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../../src/Lanritra/program.nrp")),Installer.Package());
 }

 [Fact]
 public void Install_code_reads_back_to_the_device_key_and_stays_the_same(){
  var install=new Installation(root,vendor.Public);
  Assert.StartsWith("NRM1-",install.Request);
  Assert.Equal(install.Public,Data.ReadRequest(install.Request));
  // A second Installation on the same folder gives the same code, so the device key is kept under
  // root.
  Assert.Equal(install.Request,new Installation(root,vendor.Public).Request);
 }

 [Fact]
 public void Validate_accepts_only_a_key_for_this_install_from_the_issuer(){
  var install=new Installation(root,vendor.Public);
  Assert.StartsWith("1 năm  ·  Hết hạn ",install.Validate(Key(install),now).Description);
  var other=new Installation(Path.Combine(root,"other"),vendor.Public);
  Assert.StartsWith("Key này thuộc bản cài khác.",Error(()=>install.Validate(Key(other),now)));
  // A different Vendor signs a key for the right install, so only the issuer signature is wrong.
  Assert.StartsWith("Chữ ký key không hợp lệ.",Error(()=>install.Validate(new Vendor().Key(install.Public,Term.Year,now.AddHours(-1),now.AddDays(365),packageKey),now)));
  Assert.Equal("Hãy dán đầy đủ mã cần dùng.",Error(()=>install.Validate("",now)));
 }

 [Fact]
 public void Activation_is_restored_the_session_mark_blocks_a_clock_set_back_and_a_damaged_record_is_refused(){
  var install=new Installation(root,vendor.Public);var key=Key(install);
  install.Activate(key,now);
  var restored=new Installation(root,vendor.Public);
  Assert.Equal("",restored.Load(now));
  Assert.Equal(key,restored.Current.Text);
  // The session mark is set 30 minutes after now. A later Load at now is then too far behind it.
  restored.CheckSession(now.AddMinutes(30));
  Assert.StartsWith("Đồng hồ máy đang chậm.",new Installation(root,vendor.Public).Load(now));
  // Random bytes in place of the saved record make Load return a message and leave Current null,
  // rather than throw.
  File.WriteAllBytes(Path.Combine(root,"license.dpapi"),Data.RandomBytes(200));
  var damaged=new Installation(root,vendor.Public);
  Assert.Equal("Windows không đọc được key đã lưu. Hãy nhập lại key.",damaged.Load(now.AddMinutes(30)));Assert.Null(damaged.Current);
 }

 [Fact]
 public void Install_writes_the_program_activates_and_remembers_the_folder(){
  // Any path resolved against the current directory then falls inside root, which Dispose deletes.
  Directory.CreateDirectory(root);Environment.CurrentDirectory=root;
  var install=new Installation(root,vendor.Public);var key=Key(install);var plain=Data.RandomBytes(1000);
  var folder=FolderPaths.Normalize("C:\\NoteRenderer");
  // The error is caught here so that the file and activation checks below run on every platform.
  var error=Record.Exception(()=>install.Install(vendor.Package(plain,packageKey),key,now,false,"C:\\NoteRenderer"));
  Assert.Equal(plain,File.ReadAllBytes(Path.Combine(folder,"NoteRenderer Pro.exe")));
  var again=new Installation(root,vendor.Public);
  Assert.Equal("",again.Load(now));Assert.Equal(key,again.Current.Text);
  // Normalize takes only drive paths, and off Windows the full path it returns is /-rooted, so the
  // folder can be remembered only on Windows.
  if(Path.DirectorySeparatorChar=='\\'){Assert.Null(error);Assert.Equal(folder,again.ProgramDirectory);}
 }

 [Fact]
 public void Install_refuses_a_tampered_package_or_failed_EFS_and_leaves_nothing(){
  Directory.CreateDirectory(root);Environment.CurrentDirectory=root;
  var install=new Installation(root,vendor.Public);var key=Key(install);var package=vendor.Package(Data.RandomBytes(1000),packageKey);
  var folder=FolderPaths.Normalize("C:\\NoteRenderer");var target=Path.Combine(folder,"NoteRenderer Pro.exe");
  // ToArray gives a copy. Offset 100 lies past "NRP1", the 16-byte IV and the 32-byte hash (52
  // bytes), so it flips a bit of the ciphertext.
  var tampered=package.ToArray();tampered[100]^=1;
  Assert.Equal("Gói cài đặt không có chữ ký hợp lệ của lanritra.",Error(()=>install.Install(tampered,key,now,false,"C:\\NoteRenderer")));
  if(Path.DirectorySeparatorChar!='\\')Assert.StartsWith("Windows chưa bật được EFS",Error(()=>install.Install(package,key,now,true,"C:\\NoteRenderer")));
  Assert.False(File.Exists(target));
  // Neither failed install may leave an activation behind.
  var again=new Installation(root,vendor.Public);Assert.Equal("",again.Load(now));Assert.Null(again.Current);
 }
}
