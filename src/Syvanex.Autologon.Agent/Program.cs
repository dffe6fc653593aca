using Syvanex.Autologon.Agent;
using Syvanex.Autologon.Agent.Commands;
using Syvanex.Autologon.Agent.Diagnostics;
using Syvanex.Autologon.Agent.Enrollment;
using Syvanex.Autologon.Agent.Ipc;
using Syvanex.Autologon.Agent.Session;
using Syvanex.Autologon.Agent.Store;

// The agent's data folder (%ProgramData%\Syvanex\AutologonManager) holds its state, config.json,
// the logo and diagnostics; the installer puts the enrolment file from the console's Deploy page
// (or push deployment) there as autologon-enroll.xml.
var dataDir = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvanex", "AutologonManager");
var enrollXmlPath = Path.Combine(dataDir, "autologon-enroll.xml");

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "SyvanexAutologonAgent");

// The log buffer is both a logging provider and LogShipper's source of agent lines.
var logBuffer = new AgentLogBuffer();
builder.Logging.AddProvider(logBuffer);
builder.Services.AddSingleton(logBuffer);

builder.Services.AddSingleton(new LocalAgentStore(dataDir));
builder.Services.AddSingleton<AgentRuntime>();
builder.Services.AddSingleton<IpcServer>();
builder.Services.AddSingleton<SessionMonitor>();
builder.Services.AddSingleton<IMachineKerberosIdentity, WindowsMachineKerberosIdentity>();
builder.Services.AddSingleton<MachineAuthorizationProvider>();
builder.Services.AddSingleton<EnrollmentClient>();
builder.Services.AddSingleton<ILocalPasswordChanger, LocalPasswordChanger>();
builder.Services.AddHostedService(sp => ActivatorUtilities.CreateInstance<AgentService>(sp, dataDir, enrollXmlPath));

builder.Build().Run();
