/*
 * Path helpers and a folder input field used by the installer window. Normalize turns user text
 * into an absolute local drive path, or throws an InvalidDataException with a user-facing message.
 * Same and Includes compare paths case-insensitively, ignoring trailing backslashes. CheckWritable
 * creates the folder and proves a new file can be written there. FolderPicker.Field builds a
 * label, a reset button, a text box and a browse button, and returns the text box so the caller
 * can read its Text later.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms=System.Windows.Forms;
using IOPath=System.IO.Path;

namespace InkDesk;

static class FolderPaths {
 internal static string Normalize(string? input,bool allowRoot=false){
  var value=(input??"").Trim().Trim('"').Replace('/','\\');
  // Example: "D:/Notes" becomes "D:\Notes" and passes. "Notes" and "\\server\share" fail for
  // lacking a drive letter, and "D:\a:b" fails because no colon may appear from index 2 on.
  if(!Regex.IsMatch(value,@"^[a-zA-Z]:\\")||value.IndexOfAny(IOPath.GetInvalidPathChars())>=0||value.IndexOfAny(new[]{'*','?'})>=0||value.IndexOf(':',2)>=0)throw new InvalidDataException("Nhập đường dẫn đầy đủ trên máy, ví dụ D:\\Ghi chú.");
  try{value=IOPath.GetFullPath(value);}catch(Exception error) when(error is ArgumentException or NotSupportedException or PathTooLongException){throw new InvalidDataException("Đường dẫn thư mục không hợp lệ hoặc quá dài.");}
  // A length of 3 or less after GetFullPath means a drive root such as "D:\". Roots keep their
  // trailing backslash, and other paths lose it.
  if(value.Length<=3&&!allowRoot)throw new InvalidDataException("Hãy chọn một thư mục con trong ổ đĩa.");
  return value.Length<=3?value:value.TrimEnd('\\');
 }
 internal static bool Same(string first,string second)=>string.Equals(first.TrimEnd('\\'),second.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Adding a backslash to the parent stops "D:\Notes" from counting as including "D:\Notes2".
 /// </summary>
 internal static bool Includes(string parent,string child)=>Same(parent,child)||child.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
 internal static void CheckWritable(string folder){
  Directory.CreateDirectory(folder);
  var probe=IOPath.Combine(folder,"NoteRenderer-"+Guid.NewGuid().ToString("N")+".tmp");
  // The probe is created with CreateNew and DeleteOnClose, so disposing it removes the file. Any
  // failure to create it throws to the caller.
  using var test=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose);
 }
}

static class FolderPicker {
 private sealed class PickerOwner:Forms.IWin32Window{
  public IntPtr Handle{get;private set;}
  /// <summary>
  /// Wraps the WPF window's handle so the WinForms dialog can use that window as its owner.
  /// </summary>
  internal PickerOwner(System.Windows.Window owner)=>Handle=new WindowInteropHelper(owner).Handle;
 }
 internal static string? Browse(System.Windows.Window? owner,string title,string? current){
  using var dialog=new Forms.FolderBrowserDialog{Description=title,ShowNewFolderButton=true};
  // Only an existing folder is preselected; other text is ignored.
  if(Directory.Exists(current))dialog.SelectedPath=current;
  var result=owner is null?dialog.ShowDialog():dialog.ShowDialog(new PickerOwner(owner));
  return result==Forms.DialogResult.OK?dialog.SelectedPath:null;
 }
 internal static TextBox Field(Panel panel,string title,string initial,string standard){
  Brush link=new SolidColorBrush(Color.FromRgb(37,75,169));Brush ink=new SolidColorBrush(Color.FromRgb(27,45,76));
  var holder=new DockPanel{Margin=new Thickness(0,7,0,3)};panel.Children.Add(holder);
  var reset=new Button{Content="Mặc định",ToolTip=standard,Padding=new Thickness(6,2,6,2),MinHeight=24,Background=Brushes.Transparent,Foreground=link,FontSize=12.5};DockPanel.SetDock(reset,Dock.Right);holder.Children.Add(reset);
  holder.Children.Add(new TextBlock{Text=title,FontSize=13.5,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,Foreground=ink});
  var row=new DockPanel();panel.Children.Add(row);
  var choose=new Button{Content="Chọn…",Margin=new Thickness(9,0,0,0),Padding=new Thickness(14,5,14,5),Foreground=link,Background=new SolidColorBrush(Color.FromRgb(235,241,255)),ToolTip="Chọn "+title.ToLowerInvariant()};DockPanel.SetDock(choose,Dock.Right);row.Children.Add(choose);
  var field=new TextBox{Text=initial,Padding=new Thickness(9,6,9,6),Height=36,FontSize=14,VerticalContentAlignment=VerticalAlignment.Center,BorderBrush=new SolidColorBrush(Color.FromRgb(195,208,230)),Foreground=ink};
  AutomationProperties.SetName(field,title);AutomationProperties.SetName(choose,"Chọn "+title.ToLowerInvariant());row.Children.Add(field);
  reset.Click+=(_,_)=>field.Text=standard;
  // Cancelling the dialog leaves the field unchanged.
  choose.Click+=(_,_)=>{var selected=Browse(System.Windows.Window.GetWindow(panel),title,field.Text);if(selected is not null)field.Text=selected;};
  return field;
 }
}
