// Plays Revit's part on the Revit stand-in: loads the add-in named by a .addin manifest (default: the built
// add-in), calls OnStartup, opens "Project1" (active) and "Linked" (linked into Project1), raises ViewActivated
// and runs the idle loop. Commands: activate NAME, close NAME, click, quit.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifest = args.Length > 0 ? File.ReadAllText(args[0]) : $@"<?xml version=""1.0"" encoding=""utf-8""?>
<RevitAddIns><AddIn Type=""Application""><Name>ZALLARIA Bridge</Name>
<Assembly>{Path.GetFullPath(typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AddIn").Value!)}</Assembly>
<FullClassName>ZALLARIA.RevitPlugin.ZALLARIAApplication</FullClassName></AddIn></RevitAddIns>";
var addIn = XDocument.Parse(manifest).Root!.Elements("AddIn").First(a => (string?)a.Attribute("Type") == "Application");

var stop = new CancellationTokenSource();
var idle = new Thread(() => Host.RunIdle(stop.Token)) { Name = "Revit main thread" };
idle.Start();

var app = Host.Invoke(() =>
{
    var type = Assembly.LoadFrom(addIn.Element("Assembly")!.Value).GetType(addIn.Element("FullClassName")!.Value, true)!;
    var a = (IExternalApplication)Activator.CreateInstance(type)!;
    Console.WriteLine("OnStartup: " + a.OnStartup(Host.UIC));
    var project = Host.Open("Project1");
    Host.Link(project, Host.Open("Linked"), Transform.CreateTranslation(new XYZ(10 / 0.3048, 0, 0)));
    Host.Activate(project);
    return a;
});
Console.WriteLine("Project1 is active; Linked is linked into it. Commands: activate NAME, close NAME, click, quit");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var (cmd, arg) = (line.Split(' ', 2)[0].Trim(), line.Contains(' ') ? line.Split(' ', 2)[1].Trim() : "");
    try
    {
        if (cmd == "quit") break;
        Console.WriteLine(Host.Invoke<object>(() => cmd switch
        {
            "activate" => Do(() => Host.Activate(Host.Find(arg) ?? throw new ArgumentException("No document " + arg))),
            "close" => Do(() => Host.Close(Host.Find(arg) ?? throw new ArgumentException("No document " + arg))),
            "click" => Host.Click(),
            _ => "unknown command",
        }));
    }
    catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
}
if (line == null) { idle.Join(); return; } // no console: keep serving until killed
Console.WriteLine("OnShutdown: " + Host.Invoke(() => app.OnShutdown(Host.UIC)));
stop.Cancel();

static string Do(Action a) { a(); return "ok"; }
