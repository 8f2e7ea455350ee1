/*
 * Builds a fixed-size installer dialog where the user picks a target folder, views an embedded
 * license text and starts the installation. The install button's handler runs Setup.Install on a
 * worker thread and feeds its progress back into the bar through BeginInvoke. The busy and
 * finished flags tie the handler to the closing guard and to the button's second role as a close
 * button.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class SetupForm:Form{
readonly TextBox path=new TextBox();
readonly CheckBox accept=new CheckBox();
readonly Button install=new Button();
readonly ProgressBar progress=new ProgressBar();
readonly Label status=new Label();
/// <summary>
/// busy is true only while the install task is awaited. finished is set after success and is never
/// cleared.
/// </summary>
bool busy;bool finished;
public SetupForm(){Text="Установка WelneNo 0.2.8";ClientSize=new Size(680,410);Font=new Font("Segoe UI",10F);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
Add(new Label{Text="WelneNo — распознавание документов на вашем компьютере",AutoSize=false},20,18,640,35);
Add(new Label{Text="PDF с поиском, DOCX, TXT и Markdown. Работа без интернета.\nВсе компоненты распознавания уже включены. Дополнительные установки не нужны.",AutoSize=false},20,58,640,55);
Add(new Label{Text="Папка приложения",AutoSize=true},20,122,200,25);
path.Text=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs\\WelneNo");
Add(path,20,151,525,28);
var browse=new Button{Text="Выбрать"};
Add(browse,555,149,105,32);
browse.Click+=delegate{using(var dialog=new FolderBrowserDialog()){if(dialog.ShowDialog(this)==DialogResult.OK)path.Text=dialog.SelectedPath;}};
accept.Text="Я ознакомился с условиями лицензий и использования моделей";
Add(accept,20,195,640,30);
var licenses=new Button{Text="Лицензии"};
Add(licenses,20,234,135,34);
licenses.Click+=delegate{
using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("LocalOCR.License"))
using(var r=new System.IO.StreamReader(s,System.Text.Encoding.UTF8)){
using(var form=new Form{Text="Лицензии WelneNo",Width=850,Height=650}){
var box=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Text=r.ReadToEnd()};
form.Controls.Add(box);form.ShowDialog(this);
}}};
install.Text="Установить";
Add(install,500,234,160,34);
install.Click+=async delegate{
// After a successful install, the same button closes the form instead of installing again.
if(finished){Close();return;}
if(!accept.Checked){status.Text="Сначала прочитайте условия лицензий.";return;}
busy=true;install.Enabled=false;browse.Enabled=false;path.Enabled=false;accept.Enabled=false;
// The path is read on the UI thread before Task.Run, so the worker never touches the TextBox.
var target=path.Text;
try{
// Setup.Install calls this from a pool thread, so each value is posted to the UI thread. Values
// must lie within the bar's default 0–100 range.
Action<int> progressReport=n=>BeginInvoke(new Action(()=>progress.Value=n));
await Task.Run(()=>Setup.Install(target,true,true,progressReport));
// An empty IntegrationWarning selects the Start-menu message. Otherwise the warning is shown and
// the user is pointed to the script in the chosen folder.
status.Text=Setup.IntegrationWarning.Length==0?
 "Установлено. Запуск: WelneNo в меню «Пуск».":
 "Приложение установлено. "+Setup.IntegrationWarning+" Запуск: Start-LocalOCR.cmd в выбранной папке.";
install.Text="Готово";finished=true;install.Enabled=true;
}catch(Exception ex){status.Text=ex.Message;install.Enabled=true;path.Enabled=true;browse.Enabled=true;accept.Enabled=true;}
finally{busy=false;}};
Add(progress,20,286,640,22);
Add(status,20,322,640,75);
status.Text="Около 300 МБ для приложения плюс место для документов.\nУстановка для текущего пользователя. Существующие файлы не заменяются.";
// Closing is cancelled while busy is set.
FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;status.Text="Дождитесь окончания проверки и установки файлов.";}};
}
void Add(Control c,int x,int y,int w,int h){c.SetBounds(x,y,w,h);Controls.Add(c);}
}
