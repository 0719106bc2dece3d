/*
 * These tests check the rules alone, with no installer folder: Permit time checks and term expiry,
 * code decoding, and folder path checks and comparisons.
 */
using System;
using System.IO;
using InkDesk;
using Xunit;

namespace Lanritra.Tests;

/// <summary>
/// The rules that the jobs rest on: key time checks and terms, code decoding and folder paths.
/// </summary>
public class RuleTests {
 static string Error(Action action)=>Assert.IsType<InvalidDataException>(Record.Exception(action)).Message;

 [Fact]
 public void Check_refuses_expired_keys_and_slow_clocks_with_five_minutes_of_skew(){
  var start=new DateTime(2026,1,1,0,0,0,DateTimeKind.Utc);
  var permit=new Permit{Duration=Term.Day,Start=start,End=start.AddDays(1)};
  // A check exactly at End is already expired.
  Assert.StartsWith("Key đã hết hạn",Error(()=>permit.Check(start.AddDays(1),start)));
  // Six minutes before Start is past the five-minute allowance.
  Assert.StartsWith("Đồng hồ máy đang chậm.",Error(()=>permit.Check(start.AddMinutes(-6),start)));
  // A clock an hour behind the second time is refused.
  Assert.StartsWith("Đồng hồ máy đang chậm.",Error(()=>permit.Check(start.AddHours(1),start.AddHours(2))));
  // Four minutes before Start, and exactly five minutes behind the second time, both still pass.
  permit.Check(start.AddMinutes(-4),start.AddMinutes(1));
  // An Unlimited permit passes even a year before both times.
  new Permit{Duration=Term.Unlimited,Start=start,End=DateTime.MaxValue}.Check(start.AddYears(-1),start);
 }

 [Fact]
 public void Expiry_adds_each_term_and_steps_months_and_years_in_local_time(){
  var issued=new DateTime(2026,1,31,12,0,0,DateTimeKind.Local).ToUniversalTime();
  Assert.Equal(issued.AddDays(1),Permit.Expiry(issued,Term.Day));
  Assert.Equal(issued.AddDays(7),Permit.Expiry(issued,Term.Week));
  // The Month term is worked from local noon on 31 January and lands on local noon on 28 February.
  Assert.Equal(new DateTime(2026,2,28,12,0,0,DateTimeKind.Local).ToUniversalTime(),Permit.Expiry(issued,Term.Month));
  Assert.Equal(new DateTime(2027,1,31,12,0,0,DateTimeKind.Local).ToUniversalTime(),Permit.Expiry(issued,Term.Year));
  Assert.Equal(DateTime.MaxValue,Permit.Expiry(issued,Term.Unlimited));
  // A Term value outside the defined ones is refused.
  Assert.Equal("Thời hạn không hợp lệ.",Error(()=>Permit.Expiry(issued,(Term)5)));
 }

 [Fact]
 public void Decode_needs_the_prefix_skips_whitespace_and_refuses_non_canonical_text(){
  var bytes=new byte[]{1,2,3,250,251};var code="NRK1-"+Data.Encode(bytes);
  // A line break and spaces placed two characters after the prefix are skipped.
  Assert.Equal(bytes,Data.Decode(code.Substring(0,7)+"\r\n  "+code.Substring(7),"NRK1-"));
  Assert.Equal("Mã cần bắt đầu bằng “NRK1-”.",Error(()=>Data.Decode(code.Substring(5),"NRK1-")));
  // A trailing "=" and a two-character body both give the same refusal.
  Assert.StartsWith("Mã bị thiếu hoặc sai ký tự.",Error(()=>Data.Decode(code+"=","NRK1-")));
  Assert.StartsWith("Mã bị thiếu hoặc sai ký tự.",Error(()=>Data.Decode("NRK1-AR","NRK1-")));
 }

 [Fact]
 public void Normalize_takes_only_full_drive_paths(){
  // Quotes, outer spaces, forward slashes and a trailing slash are accepted. EndsWith leaves room
  // for whatever comes before the path.
  Assert.EndsWith("D:\\Notes",FolderPaths.Normalize(" \"D:/Notes/\" "));
  foreach(var path in new[]{"Notes","\\\\server\\share","D:\\a:b","D:\\Notes\\*"})
   Assert.StartsWith("Nhập đường dẫn đầy đủ trên máy",Error(()=>FolderPaths.Normalize(path)));
 }

 [Fact]
 public void Includes_and_Same_ignore_case_and_trailing_backslashes_but_not_name_prefixes(){
  Assert.True(FolderPaths.Same("D:\\Notes\\","d:\\notes"));
  Assert.True(FolderPaths.Includes("D:\\Notes\\","d:\\notes\\2026"));
  // Notes2 only starts with the same name, so it is not inside Notes.
  Assert.False(FolderPaths.Includes("D:\\Notes","D:\\Notes2"));
 }
}
