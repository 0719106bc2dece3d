/*
 * Builds the installer's WPF windows: a shared base window with a dark header, a scrolling body
 * and a footer notice line, plus helpers that append labels, code boxes and button rows to that
 * body in the order they are called. Main loads the installation state and shows the activation
 * window with the embedded program package. It shows the installed window only if the activation
 * window closes with DialogResult true. The activation window re-validates the key on every text
 * change to enable its accept button. It then either installs the package into the chosen folder
 * or only activates the key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using InkDesk;
using Microsoft.Win32;

namespace Lanritra;

internal class LicenseWindow : Window {
 /// <summary>
 /// Heading, Detail, CodeBox and Row all append to this panel, so controls appear in the same order
 /// those helpers are called.
 /// </summary>
 protected readonly StackPanel Body=new(){Margin=new Thickness(26,20,26,20)};
 protected readonly TextBlock Notice;
 /// <summary>
 /// The hex string goes through ColorConverter, so a malformed value throws. Freezing makes the
 /// brush immutable so it can be shared.
 /// </summary>
 internal static Brush Paint(string hex){var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));b.Freeze();return b;}
 protected LicenseWindow(string title,string subtitle,string badge,double width){
  // Width clamps work like this: MinWidth is at most 530 and MaxWidth at least 860, so a width of
  // 644 gives MinWidth 530 and MaxWidth 860. Height follows the content but is capped at the work
  // area minus 34, and that cap is never below 360.
  Title=title+"  ·  lanritra";Width=width;MinWidth=Math.Min(width,530);MaxWidth=Math.Max(width,860);MaxHeight=Math.Max(360,SystemParameters.WorkArea.Height-34);SizeToContent=System.Windows.SizeToContent.Height;
  WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=Brushes.White;FontSize=14;FontFamily=new FontFamily("Segoe UI");UseLayoutRounding=true;
  // The embedded theme stream is not null-checked here, and its dictionary replaces the window
  // resources before any control is built.
  using var themeStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanritra.theme")!;Resources=(ResourceDictionary)XamlReader.Load(themeStream);
  var page=new DockPanel{Background=Brushes.White};Content=page;
  var top=new DockPanel{Margin=new Thickness(26,17,26,18)};
  // The header and footer must be docked before the ScrollViewer is added. The last DockPanel
  // child fills the remaining space, so the body sits between them.
  var header=new Border{Background=Paint("#17253E"),Child=top};DockPanel.SetDock(header,Dock.Top);page.Children.Add(header);
  var badgeBorder=new Border{Background=Paint("#334B74"),Child=Label(badge,11,"#ECF3FF",true),Padding=new Thickness(11,5,11,6),CornerRadius=new CornerRadius(6),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(15,0,0,0)};
  DockPanel.SetDock(badgeBorder,Dock.Right);top.Children.Add(badgeBorder);
  var text=new StackPanel();top.Children.Add(text);
  text.Children.Add(Label(title,22,"#FFFFFF",true));
  text.Children.Add(Label(subtitle,13,"#CEDAF2",false,4));
  var footerPanel=new DockPanel{Margin=new Thickness(26,12,26,13)};
  var footer=new Border{Background=Paint("#F6F8FD"),BorderThickness=new Thickness(0,1,0,0),BorderBrush=Paint("#DEE6F4"),Child=footerPanel};DockPanel.SetDock(footer,Dock.Bottom);
  page.Children.Add(footer);var credit=Label("© lanritra",13,"#385389",true);credit.Margin=new Thickness(14,0,0,0);DockPanel.SetDock(credit,Dock.Right);footerPanel.Children.Add(credit);
  Notice=Label("",13,"#445879",false);footerPanel.Children.Add(Notice);
  page.Children.Add(new ScrollViewer{Content=Body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Focusable=false});
  // Escape closes the window only while it is enabled, so it does nothing while IsEnabled is
  // false.
  PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Escape&&IsEnabled){args.Handled=true;Close();}};
 }
 protected static TextBlock Label(string text,double size,string color,bool strong,double top=0)=>new(){Text=text,FontSize=size,Foreground=Paint(color),TextWrapping=TextWrapping.Wrap,FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,top,0,0)};
 protected TextBlock Heading(string text,double top=16){var t=Label(text,14,"#172945",true,top);Body.Children.Add(t);return t;}
 protected TextBlock Detail(string text,double top=6){var t=Label(text,13,"#4F627D",false,top);Body.Children.Add(t);return t;}
 /// <summary>
 /// Errors appear in red and other messages in green, both in the footer Notice.
 /// </summary>
 protected void Message(string text,bool error=false){Notice.Text=text;Notice.Foreground=Paint(error?"#B21F40":"#176953");}
 /// <summary>
 /// A CryptographicException gets a fixed message about the Windows key store. Other exceptions
 /// show the innermost exception's message.
 /// </summary>
 protected void Problem(Exception problem){Message(problem is CryptographicException?"Windows không mở được kho khóa. Kiểm tra tài khoản và tệp sao lưu.":problem.GetBaseException().Message,true);}
 protected TextBox CodeBox(int height,bool readOnly,string accessibility){
  var box=new TextBox{Height=height,IsReadOnly=readOnly,FontFamily=new FontFamily("Consolas"),FontSize=14,TextWrapping=TextWrapping.Wrap,MaxLength=2048,
   Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Paint("#172D58"),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,IsUndoEnabled=!readOnly,AcceptsReturn=false};
  System.Windows.Automation.AutomationProperties.SetName(box,accessibility);
  var surround=new Border{CornerRadius=new CornerRadius(7),Padding=new Thickness(10,8,10,8),Child=box,Background=Paint(readOnly?"#F6F8FD":"#FFFFFF"),BorderBrush=Paint("#C8D5E9"),BorderThickness=new Thickness(1),Margin=new Thickness(0,7,0,0)};
  // Focusing a read-only box selects all its text so it is ready to copy. Focus also turns the
  // surrounding border blue until focus leaves.
  box.GotKeyboardFocus+=(_,_)=>{surround.BorderBrush=Paint("#365DD9");if(readOnly)box.SelectAll();};box.LostKeyboardFocus+=(_,_)=>surround.BorderBrush=Paint("#C8D5E9");
  Body.Children.Add(surround);return box;
 }
 protected WrapPanel Row(double top=10){var r=new WrapPanel{Margin=new Thickness(0,top,0,0)};Body.Children.Add(r);return r;}
 protected Button ActionButton(Panel row,string text,Action action,bool primary=false){
  var button=new Button{Content=text,Margin=new Thickness(0,2,8,2)};
  if(primary){button.Background=Paint("#3258CE");button.Foreground=Brushes.White;}
  // An exception from any button action is caught and shown in the footer instead of leaving the
  // click handler.
  button.Click+=(_,_)=>{try{action();}catch(Exception problem){Problem(problem);}};
  row.Children.Add(button);return button;
 }
 protected void Copy(TextBox source,string message){
  // The text is selected before the clipboard call, so if the clipboard is busy
  // (ExternalException) the user can still copy with Ctrl+C.
  source.Focus();source.SelectAll();
  try{Clipboard.SetText(source.Text);Message(message);}
  catch(ExternalException){Message("Đã chọn mã. Hãy nhấn Ctrl + C để chép.",true);}
 }
 protected void Paste(TextBox target){
  var text=Clipboard.GetText().Trim();
  // An empty clipboard or text longer than 2048 characters, the code box MaxLength, is rejected
  // and the target is left unchanged.
  if(text.Length==0||text.Length>2048){Message("Hãy chép lại mã rồi thử dán lần nữa.",true);return;}
  target.Text=text;target.Focus();target.SelectAll();
 }
}

/// <summary>
/// Offline key entry window. When given a package function, it also installs or updates the
/// program.
/// </summary>
sealed class Activation : LicenseWindow {
 private readonly Installation install;private readonly TextBox input;private readonly TextBlock summary;private readonly Button accept;
 /// <summary>
 /// These stay null unless a package function was supplied; protect and programFolder are created
 /// only in that branch.
 /// </summary>
 private readonly Func<byte[]>? package;private readonly CheckBox? protect;private readonly TextBox? programFolder;
 internal Activation(Installation installation,string error,bool renewal=false,Func<byte[]>? getPackage=null):base(renewal?"Gia hạn NoteRenderer Pro":"Kích hoạt NoteRenderer Pro","Giấy phép ngoại tuyến  ·  Dành riêng cho bản cài này","PRO",644){
  install=installation;
  // update requires both a package function and an existing program file. complete also requires a
  // current key, and it changes the step headings.
  var update=getPackage is not null&&File.Exists(install.ProgramPath);
  var complete=update&&install.Current is not null;
  Heading(complete?"1    Đã tìm thấy NoteRenderer Pro":"1    Gửi mã cài đặt cho lanritra",0);
  var request=CodeBox(54,true,"Mã cài đặt");request.Text=install.Request;
  var requestButtons=Row(5);
  ActionButton(requestButtons,"Chép mã cài đặt",()=>Copy(request,"Đã chép mã cài đặt. Gửi cả mã cho lanritra để nhận key."));
  requestButtons.Children.Add(Label("Bản cài  ·  "+Data.Id(install.Public),13,"#4F627D",false,0));
  Heading(complete?"2    Key hiện tại đã được điền sẵn":"2    Nhập key được cấp");
  input=CodeBox(98,false,"Key NoteRenderer Pro");
  var inputButtons=Row(5);ActionButton(inputButtons,"Dán key",()=>Paste(input));ActionButton(inputButtons,"Mở tệp .nrkey",LoadFile);
  summary=Detail(install.Current is null?"Key bắt đầu bằng NRK1-":"Hiện tại  ·  "+install.Current.Description,8);
  string acceptText=renewal?"Cập nhật key":"Kích hoạt";package=getPackage;
  if(package is not null){
   acceptText=update?"Cập nhật Pro":"Cài đặt và kích hoạt";
   Heading(update?"3    Chọn thư mục cập nhật":"3    Cài cho tài khoản Windows hiện tại",14);
   programFolder=FolderPicker.Field(Body,"Thư mục ứng dụng",install.ProgramDirectory,install.Root);
   Detail(update?"Không cần gỡ bản cũ. Hãy lưu sổ và đóng NoteRenderer. Giữ thư mục cũ để thay ứng dụng, giữ nguyên sổ và thời hạn key.":"Chọn nơi lưu sổ và xuất tệp ở lần mở đầu tiên. Sau này bạn có thể đổi cả ba thư mục trong Cài đặt.",5);
   // The EFS box defaults to checked for a fresh install. For an update it mirrors whether the
   // existing program file is encrypted.
   protect=new(){Content="Mã hóa tệp ứng dụng bằng Windows EFS",Margin=new Thickness(0,10,0,0),IsChecked=!update||UsesEfs(install.ProgramPath)};Body.Children.Add(protect);
   Detail("EFS có thể tạo chứng chỉ cá nhân trong Windows. Chỉ tệp ứng dụng được mã hóa. Dữ liệu sổ giữ nguyên.",4);
  }
  // Accept starts disabled, and only Review enables it, after a successful validation.
  var row=Row(14);accept=ActionButton(row,acceptText,Apply,true);accept.IsDefault=true;accept.IsEnabled=false;
  ActionButton(row,"Đóng",Close);input.TextChanged+=(_,_)=>Review();Loaded+=(_,_)=>input.Focus();
  Message(String.IsNullOrEmpty(error)?"Key có thời hạn tính từ lúc cấp.":error,!String.IsNullOrEmpty(error));
  // Prefilling happens after the TextChanged handler is attached, so Review runs at once on the
  // existing key and can enable accept.
  if(package is not null&&install.Current is not null)input.Text=install.Current.Text;
 }
 /// <summary>
 /// If the attributes cannot be read because of an IO or access error, the file counts as
 /// encrypted, which keeps the box checked.
 /// </summary>
 private static bool UsesEfs(string path){try{return(File.GetAttributes(path)&FileAttributes.Encrypted)!=0;}catch(IOException){return true;}catch(UnauthorizedAccessException){return true;}}
 private void Review(){
  // Accept and the summary are reset first, so a failed validation leaves the button disabled and
  // the summary showing the current key.
  accept.IsEnabled=false;summary.Text=install.Current is null?"Key bắt đầu bằng NRK1-":"Hiện tại  ·  "+install.Current.Description;
  if(String.IsNullOrWhiteSpace(input.Text)){Message("Hãy dán key hoặc chọn tệp .nrkey.");return;}
  // Validation uses the current UTC time. Any exception becomes the footer error, and accept stays
  // disabled.
  try{var proposed=install.Validate(input.Text,DateTime.UtcNow);summary.Text=proposed.Description;accept.IsEnabled=true;Message("Đúng bản cài  ·  Cấp lúc "+Data.LocalTime(proposed.Start));}catch(Exception problem){Problem(problem);}
 }
 private void LoadFile(){
  var dialog=new OpenFileDialog{Title="Chọn tệp key",Filter="Key NoteRenderer Pro|*.nrkey|Văn bản|*.txt"};
  if(dialog.ShowDialog(this)!=true)return;
  // A leading byte order mark is trimmed from the decoded text, and assigning it to the box
  // triggers Review.
  input.Text=Encoding.UTF8.GetString(Data.Read(dialog.FileName,2048)).TrimStart('\uFEFF');
 }
 private void Apply(){
  // The key is validated again at apply time, and the same timestamp is passed on to Install or
  // Activate.
  var now=DateTime.UtcNow;var proposed=install.Validate(input.Text,now);
  // Replacing a key that ends later than the new one needs an explicit Yes; the dialog's default
  // answer is No.
  if(install.Current is not null&&install.Current.End>proposed.End&&MessageBox.Show(this,"Key mới kết thúc sớm hơn key hiện tại. Bạn muốn thay thế key đang dùng?","Xác nhận đổi key",MessageBoxButton.YesNo,MessageBoxImage.Exclamation,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  if(package is not null){
   // Normalize throws for relative, root or malformed paths, and ActionButton shows that error in
   // the footer.
   var folder=FolderPaths.Normalize(programFolder!.Text);
   // The user is asked before an existing program file in the target folder is overwritten.
   if(File.Exists(Path.Combine(folder,"NoteRenderer Pro.exe"))&&MessageBox.Show(this,"Tệp ứng dụng đã tồn tại. Đóng bản Pro đang chạy trước khi cập nhật. Thay thế tệp này?","Cập nhật NoteRenderer Pro",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
   install.Install(package(),input.Text,now,protect?.IsChecked==true,folder);
  }else install.Activate(input.Text,now);DialogResult=true;
 }
}

static class Installer {
 internal static byte[] Package(){
  using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanritra.program")!;
  // The stream must be between 132 bytes and 64 MiB long, or an InvalidDataException with a
  // user-facing message is thrown.
  if(stream is null||stream.Length<132||stream.Length>64*1024*1024)throw new InvalidDataException("Không đọc được gói cài đặt.");
  // The int cast cannot overflow because of the 64 MiB cap above.
  return Data.Exact(stream,(int)stream.Length);
 }
 [STAThread]public static int Main(){
  // OnExplicitShutdown keeps closing the activation window from ending the application before the
  // Installed window is shown. Load returns the error text shown in the activation footer.
  try{var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};var install=Installation.Open(false);var error=install.Load(DateTime.UtcNow);
   if(new Activation(install,error,false,Package).ShowDialog()==true)new Installed(install).ShowDialog();
   app.Shutdown();return 0;
  }catch(Exception problem){MessageBox.Show(problem.Message,"Cài đặt NoteRenderer Pro  ·  lanritra",MessageBoxButton.OK,MessageBoxImage.Exclamation);return 1;}
 }
}

sealed class Installed : LicenseWindow {
 /// <summary>
 /// This expects install.Current to be set after a successful activation; its description becomes
 /// the subtitle.
 /// </summary>
 internal Installed(Installation install):base("Đã cài NoteRenderer Pro",install.Current!.Description,"PRO",562){
  Heading("Ứng dụng đã kích hoạt",0);Detail(install.ProgramPath,6);Detail("Dùng Mở thư mục để tìm tệp ứng dụng và ghim vào Start hoặc tạo lối tắt.",6);
  var row=Row(16);
  // The program is launched through the shell with its own folder as the working directory, and
  // then this window closes.
  ActionButton(row,"Mở NoteRenderer Pro",()=>{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(install.ProgramPath){UseShellExecute=true,WorkingDirectory=install.ProgramDirectory});Close();},true);
  ActionButton(row,"Mở thư mục",()=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(install.ProgramDirectory){UseShellExecute=true}));
  ActionButton(row,"Đóng",Close);
  // The footer text depends on whether the installed program file carries the Encrypted attribute.
  Message((File.GetAttributes(install.ProgramPath)&FileAttributes.Encrypted)!=0?"Tệp ứng dụng được bảo vệ bằng EFS.":"Đã xác minh chữ ký gói cài đặt.");
 }
}
