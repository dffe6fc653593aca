#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(global::Syvanex.Autologon.Server.Pages.Help.Pages_Help_Index), @"mvc.1.0.razor-page", @"/Pages/Help/Index.cshtml")]

namespace Syvanex.Autologon.Server.Pages.Help
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Razor;
#nullable restore
#line (5,1)-(5,28) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,1)-(6,37) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\_ViewImports.cshtml"
using Syvanex.Autologon.Server.Middleware;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,1)-(2,26) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,1)-(3,49) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
using Syvanex.Autologon.Server.Middleware;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Help/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Help_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/License/Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (4,2)-(4,26) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
  
    ViewData["Title"] = "Help";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<div class=\"help\">\r\n    <aside class=\"help-toc\" id=\"helpToc\">\r\n        <div class=\"help-search\">\r\n            <input type=\"search\" id=\"helpSearch\" placeholder=\"Search help…\" aria-label=\"Search help\" autocomplete=\"off\" />\r\n        </div>\r\n        <nav aria-label=\"Help contents\">\r\n            <span class=\"toc-group\">Getting started</span>\r\n            <a href=\"#overview\">What is Autologon Manager?</a>\r\n            <a href=\"#concepts\">Key concepts &amp; glossary</a>\r\n            <a href=\"#first-signin\">First sign-in</a>\r\n            <a href=\"#dashboard\">Dashboard</a>\r\n\r\n            <span class=\"toc-group\">Managing the fleet</span>\r\n            <a href=\"#fleet\">Fleet</a>\r\n            <a href=\"#agent-details\">Agent details</a>\r\n            <a href=\"#groups\">Groups</a>\r\n            <a href=\"#policies\">Behaviour policies</a>\r\n            <a href=\"#scheduling\">Kiosk scheduling</a>\r\n            <a href=\"#credentials\">Credentials &amp; rotation</a>\r\n            <a href=\"#commands\">Commands</a>\r\n\r\n            <span cl");
            WriteLiteral(@"ass=""toc-group"">Onboarding &amp; PKI</span>
            <a href=""#deploy"">Deploying agents</a>
            <a href=""#tokens"">Enrollment tokens</a>
            <a href=""#enrollment-identity"">Agent identity &amp; enrollment</a>
            <a href=""#pki"">Certificates</a>
            <a href=""#console-cert"">Console TLS certificate</a>
            <a href=""#cloudflare"">Cloudflare &amp; reverse proxies</a>

            <span class=""toc-group"">Operations</span>
            <a href=""#diagnostics"">Remote diagnostics</a>
            <a href=""#settings"">Settings</a>
            <a href=""#provider-setup"">Setting up each identity provider</a>

            <span class=""toc-group"">Security &amp; accounts</span>
            <a href=""#accounts"">Accounts, roles &amp; MFA</a>
            <a href=""#break-glass"">Emergency admin recovery</a>
            <a href=""#backup"">Backup &amp; disaster recovery</a>
            <a href=""#licensing"">Licensing</a>

            <span class=""toc-group"">Reference</span>
     ");
            WriteLiteral(@"       <a href=""#architecture"">How it works</a>
            <a href=""#troubleshooting"">Troubleshooting</a>
            <a href=""#faq"">FAQ</a>
        </nav>
    </aside>

    <article class=""help-body"">
        <header class=""help-hero"">
            <a href=""/"" class=""help-back"">&larr; Back to the console</a>
            <h1 class=""page-title"">Help &amp; documentation</h1>
            <p class=""page-sub"">
                Everything you need to run Autologon Manager — from enrolling your first machine to rotating
                credentials across the fleet. Use the contents on the left or the search box to jump to a topic.
");
#nullable restore
#line (35,17)-(38,19) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
                if (Model.IsAdmin)
                {
                    WriteLiteral("You're signed in as an <strong>Admin</strong>, so every action described here is available to you.");
                }
                else
                {
                    WriteLiteral("You're signed in with the <strong>Users</strong> role — you can operate the fleet (agents,\r\n                    groups, commands, deploy/push, credential reset &amp; reveal), but actions marked\r\n                    <span class=\"pill pill-admin\">Admin</span> — Settings, in the side nav — require an Admin account.");
                }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"            </p>
            <div class=""help-noresults"" id=""helpNoResults"" hidden>No help topics match your search.</div>
        </header>

        <!-- ══════════════════════════════ OVERVIEW ══════════════════════════════ -->
        <section id=""overview"" class=""help-sec"">
            <h2>What is Autologon Manager?</h2>
            <p>
                <strong>Autologon Manager</strong> centrally manages <strong>automatic logon</strong> on Windows machines —
                the kiosks, digital-signage players, lab PCs, control-room displays and shop-floor terminals that
                need to come back to a signed-in desktop after every reboot without someone typing a password.
                Instead of storing a plaintext password in the registry (the built-in Windows AutoAdminLogon
                approach), Autologon Manager keeps credentials encrypted, pushes them from a central server, rotates them
                on a schedule, and gives you a full audit trail.
            </p>
    ");
            WriteLiteral("        <p>There are three parts:</p>\r\n            <dl class=\"help-defs\">\r\n                <dt>Server (this console)</dt>\r\n                <dd>\r\n                    The ASP.NET Core web application you\'re reading right now. It holds the fleet inventory,\r\n                    the credential vault, the internal certificate authority, and the policies. You manage\r\n                    everything from here.\r\n                </dd>\r\n                <dt>Agent</dt>\r\n                <dd>\r\n                    A lightweight Windows service installed on each managed machine. It enrolls with the server,\r\n                    polls for its configuration and commands over a mutually-authenticated TLS channel, caches its\r\n                    credential encrypted with Windows DPAPI, and carries out logon/unlock/lock actions.\r\n                </dd>\r\n                <dt>Credential provider</dt>\r\n                <dd>\r\n                    A native Windows credential provider (the component that draws tiles on the logon screen).\r\n   ");
            WriteLiteral("                 It performs the actual auto-logon at boot using the credential the agent has cached — no\r\n                    password is ever typed or shown.\r\n                </dd>\r\n            </dl>\r\n            ");
#nullable restore
#line (64,13)-(64,115) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("architecture.png", "The server pushes policy and credentials to each agent; the agent drives the credential provider on the logon screen."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-info"">
                <strong>The kiosk model.</strong> Autologon Manager keeps the configured account signed in at the
                <em>physical console</em>. It deliberately does <em>not</em> fight an administrator who connects
                over RDP — see <a href=""#faq"">the FAQ</a> and <a href=""#architecture"">How it works</a>.
            </div>
        </section>

        <!-- ══════════════════════════════ CONCEPTS ══════════════════════════════ -->
        <section id=""concepts"" class=""help-sec"">
            <h2>Key concepts &amp; glossary</h2>
            <p>These terms come up throughout the console. Skim them once and the rest of the console will read naturally.</p>
            <dl class=""help-defs"">
                <dt>Agent</dt>
                <dd>One managed machine, identified by a GUID and its client certificate. Appears as a row in the <a href=""#fleet"">Fleet</a>.</dd>
                <dt>Domain vs workgroup agent</dt>
             ");
            WriteLiteral(@"   <dd>How strongly the agent's identity is anchored. A <strong>domain</strong> agent proved it is a specific Active Directory computer account when it enrolled (Kerberos), so its hostname is the one AD holds and it may hold a domain credential. A <strong>workgroup</strong> agent is a non-domain machine whose hostname is self-asserted; it can only ever hold a <em>local</em> credential. See <a href=""#enrollment-identity"">Agent identity &amp; enrollment</a>.</dd>
                <dt>Fleet</dt>
                <dd>The full set of enrolled agents.</dd>
                <dt>Group</dt>
                <dd>A named collection of agents that share a set of <a href=""#policies"">behaviour-policy defaults</a> and a <a href=""#scheduling"">schedule</a>. Editing a group re-applies its policy to every member.</dd>
                <dt>Enrollment token</dt>
                <dd>A one-time bearer secret that lets a new machine join the fleet. Created on the <a href=""#tokens"">Tokens</a> page; shown in plaintext only once.</dd>");
            WriteLiteral(@"
                <dt>Credential</dt>
                <dd>The username + password the machine auto-logs-on with. Stored encrypted (DPAPI), never shown on screen except through the explicit, audited <a href=""#credentials"">Reveal</a> action.</dd>
                <dt>Config version</dt>
                <dd>A counter on each agent's configuration. Any policy or credential change bumps it; the agent re-pulls when its held version is behind. ""Pending push"" means the agent hasn't converged yet.</dd>
                <dt>Policy</dt>
                <dd>The behaviour flags (auto-logon, auto-unlock, and so on) an agent obeys — see <a href=""#policies"">Behaviour policies</a>.</dd>
                <dt>CA / PKI</dt>
                <dd>Autologon Manager runs its own internal certificate authority. It issues each agent a client certificate and mutual TLS (mTLS) secures every agent↔server call. See <a href=""#pki"">certificates</a>.</dd>
                <dt>Role</dt>
                <dd><strong>Admin</strong> (everythi");
            WriteLiteral(@"ng, including Settings) or <strong>Users</strong> (everything else — fleet, agents, groups, commands, deploy/push, credential reset &amp; reveal — but not Settings). See <a href=""#accounts"">Accounts &amp; roles</a>.</dd>
                <dt>SSO / OIDC</dt>
                <dd>Single sign-on via an OpenID Connect identity provider (Okta, Entra ID, Google, ADFS, or generic). Configured on <a href=""#settings"">Settings → Authentication</a>.</dd>
            </dl>
        </section>

        <!-- ══════════════════════════════ FIRST SIGN-IN ══════════════════════════════ -->
        <section id=""first-signin"" class=""help-sec"">
            <h2>First sign-in</h2>
            <p>
                On a fresh install the server seeds a <strong>bootstrap admin</strong> — the account named in
                <code>Authentication:BootstrapAdmins</code> (<code>admin</code> by default) — and gives it a
                <strong>random password generated for this server</strong>. There is no shared default password.");
            WriteLiteral(@"
                Because a brand-new install has no other way to tell you what it picked, the
                <strong>sign-in page displays the username and password</strong> until you change them, and you'll be
                <strong>forced to change the password</strong> on first login. After that the page never shows it again.
            </p>
            <ol class=""help-steps"">
                <li>Open the console in a browser. The credentials are shown right on the sign-in page.</li>
                <li>Set a new password when prompted (this is required before you can go any further).</li>
                <li>If MFA is required by policy, you'll enroll a TOTP authenticator now — see <a href=""#accounts"">Accounts &amp; MFA</a>.</li>
                <li>Head to <a href=""#deploy"">Deploying agents</a> to enroll your first machine, or <a href=""#settings"">Settings</a> to wire up SSO.</li>
            </ol>
            ");
#nullable restore
#line (119,13)-(119,121) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("login.png", "The sign-in page. When SSO is configured and active, a provider button appears above the local login form."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-warn"">
                Until you complete that first sign-in, anyone who can reach the console can read those
                credentials off the page. Sign in promptly on a new install, or keep the console firewalled
                until you have. If you provision servers automatically, set
                <code>Authentication:LocalBootstrapPassword</code> instead — a password you supply is never
                displayed.
            </div>
            <p class=""muted"">
                Can't reach the console yet? The same credentials are written to the server's Windows
                event log at first startup.
            </p>
            <p>
                Local sign-in is <strong>two steps</strong>: enter the username, then the password. The username
                step never reveals whether an account exists — every username advances to the password prompt —
                so the page can't be used to discover admin accounts.
            </p");
            WriteLiteral(@">
            <div class=""callout callout-info"">
                Once SSO is configured you can sign in through your identity provider instead. Local login can be
                turned off entirely for an IdP-only console. The navigation you see depends on your role — the
                <span class=""pill pill-admin"">Admin</span>-only Settings area is hidden for Users accounts.
            </div>
        </section>

        <!-- ══════════════════════════════ DASHBOARD ══════════════════════════════ -->
        <section id=""dashboard"" class=""help-sec"">
            <h2>Dashboard</h2>
            <p>The landing page is a live snapshot of the fleet, drawn straight from the database. Each card is a count:</p>
            <ul class=""help-list"">
                <li><strong>Enrolled agents</strong> — every machine that has joined, allow-listed or not.</li>
                <li><strong>Allow-listed</strong> — agents currently permitted to poll (revoked/pending ones are excluded).</li>
                <");
            WriteLiteral(@"li><strong>Pending approval</strong> — agents that enrolled with a token requiring admin approval and are waiting to be allow-listed. Highlighted when non-zero.</li>
                <li><strong>Groups</strong> — number of policy groups.</li>
                <li><strong>Active tokens</strong> — enrollment tokens still usable (not expired, revoked or exhausted).</li>
                <li><strong>Certs expiring &lt; 30 days</strong> — agent certificates approaching expiry; renew from the agent's page (see <a href=""#pki"">certificates</a>). Highlighted when non-zero.</li>
                <li><strong>License</strong> — your tier and seat usage; links to the <a href=""#licensing"">License</a> page.</li>
            </ul>
            ");
#nullable restore
#line (146,13)-(146,100) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("dashboard.png", "The Dashboard's live count cards."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ FLEET ══════════════════════════════ -->
        <section id=""fleet"" class=""help-sec"">
            <h2>Fleet</h2>
            <p>
                <strong>Fleet</strong> lists every enrolled agent. Each row shows the hostname, its group,
                last check-in time, enrollment/allow-list state, whether its held config matches the server's
                (a <em>pending push</em> flag when it doesn't), certificate expiry (flagged under 30 days), the
                assigned credential username, and its license seat status.
            </p>
            <p>Tables across the console support a per-column <strong>filter row</strong> and paging (20/50/100/500 rows) — toggle the filter with the button above the table.</p>
            <ul class=""help-list"">
                <li>Click a hostname to open its <a href=""#agent-details"">Agent details</a> page.</li>
                <li>A <strong>workgroup</strong> badge marks an agent whose ");
            WriteLiteral(@"hostname is self-asserted rather than
                    verified against Active Directory (see <a href=""#enrollment-identity"">Agent identity</a>); a
                    <strong>⚠ duplicate name</strong> flag appears when more than one active agent shares a hostname,
                    so you can tell them apart before assigning a credential.</li>
                <li><span class=""pill pill-admin"">Admin</span> <strong>Set / Edit credential</strong> inline — jumps to the per-agent config page with a ""back to Fleet"" hint.</li>
                <li><span class=""pill pill-admin"">Admin</span> <strong>Delete</strong> — hard-removes (""forgets"") the agent; see <a href=""#agent-details"">Agent details → Danger zone</a>.</li>
            </ul>
            ");
#nullable restore
#line (176,13)-(176,95) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("fleet.png", "The Fleet table with status columns, inline credential, and per-column filters."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ AGENT DETAILS ══════════════════════════════ -->
        <section id=""agent-details"" class=""help-sec"">
            <h2>Agent details</h2>
            <p>The per-agent page is where you inspect and act on a single machine. It gathers:</p>
            <dl class=""help-defs"">
                <dt>Record</dt>
                <dd>Hostname, agent id, group, enrollment/allow-list state, last-seen, config version (held vs current), certificate thumbprint and expiry.</dd>
                <dt>Effective policy</dt>
                <dd>The merged result of the group defaults and any per-agent overrides, with each row marked <em>override</em> or <em>inherited</em>. Includes the rotation cron and its next run (in server-local time) and the effective schedule with the next scheduled action.</dd>
                <dt>Credential</dt>
                <dd>The stored username and metadata (AD vs local; last rotated). The password is never displayed here —");
            WriteLiteral(@" use the explicit Reveal action.</dd>
                <dt class=""admin-dt""><span class=""pill pill-admin"">Admin</span> Reset / Reveal password</dt>
                <dd>Generate and apply a fresh password at the source, or reveal the stored one. Both are audited — see <a href=""#credentials"">Credentials &amp; rotation</a>.</dd>
                <dt>Credential audit trail</dt>
                <dd>Every reset/reveal on this agent: who, when, which account, and the outcome. Preserved even if the agent is later deleted.</dd>
                <dt>Command history</dt>
                <dd>Commands issued to this agent and their state (see <a href=""#commands"">Commands</a>).</dd>
                <dt class=""admin-dt""><span class=""pill pill-admin"">Admin</span> Danger zone → Forget agent</dt>
                <dd>Hard-deletes the agent and its config, credential, command history and diagnostic logs (the credential audit trail is deliberately kept). Instantly removes it from the allow-list. Behind a confirmation.</dd>
");
            WriteLiteral("            </dl>\r\n            ");
#nullable restore
#line (193,13)-(193,111) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("agent-details.png", "Agent details: record, effective policy, credential actions, audit trail and command history."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

            <h3 id=""possible-clone"">""Possible clone""</h3>
            <p>
                Each check-in carries a fingerprint of the machine it comes from. If a <em>different</em> machine checks in
                with an agent's identity, the agent is flagged <span class=""badge badge-bad"">possible clone</span>. That usually
                means the machine was copied (a VM clone, or an image taken after the agent enrolled). Every copy would hold that
                agent's kiosk password, so the server <strong>withholds config, credentials and commands</strong> from the
                agent until you resolve it on its page:
            </p>
            <ul class=""help-list"">
                <li><strong>They're copies:</strong> revoke the agent. Then on each machine uninstall the agent and enrol it fresh.</li>
                <li><strong>Same machine, new hardware</strong> (motherboard or VM-platform change): an Admin clicks
                    <em>Same machine – accept</em>. If it really wa");
            WriteLiteral(@"s a copy, it will be flagged again at the other machine's next check-in.</li>
            </ul>
            <p>
                A machine generalised with sysprep <em>after</em> its agent enrolled is caught on the machine itself. The agent
                discards the copied identity and credential and waits for a fresh enrolment file. To build images the right
                way, see <a href=""#golden-image"">Golden images</a>.
            </p>
        </section>

        <!-- ══════════════════════════════ GROUPS ══════════════════════════════ -->
        <section id=""groups"" class=""help-sec"">
            <h2>Groups</h2>
            <p>
                A <strong>group</strong> is how you apply the same behaviour to many machines at once. Every agent
                belongs to a group, and the group carries default <a href=""#policies"">behaviour policies</a>, a
                <a href=""#scheduling"">kiosk schedule</a>, a rotation schedule and a poll interval. An individual
                agent ");
            WriteLiteral(@"can override any of these on its own config page.
            </p>
            <ul class=""help-list"">
                <li><strong>Groups</strong> lists groups with member counts and an inline <span class=""pill pill-admin"">Admin</span> <strong>Edit policy</strong> link.</li>
                <li><strong>Group → Details</strong> shows the policy defaults and the member list.</li>
                <li><span class=""pill pill-admin"">Admin</span> <strong>Create</strong> / <strong>Edit</strong> a group to change its defaults.</li>
            </ul>
            <div class=""callout callout-warn"">
                <strong>Editing a group re-applies to every member.</strong> Saving a group's policy bumps the
                config version of all its member agents, so they re-pull the new settings on their next poll.
                A group-level schedule or rotation therefore <em>bulk-applies</em> across the group.
            </div>
            ");
#nullable restore
#line (217,13)-(217,107) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("group-edit.png", "Editing a group's behaviour-policy defaults, kiosk schedule and rotation schedule."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ POLICIES ══════════════════════════════ -->
        <section id=""policies"" class=""help-sec"">
            <h2>Behaviour policies</h2>
            <p>
                These flags are set as group defaults (Group → Edit) or per-agent overrides (Agent → Config, where
                each control is <em>inherit / on / off</em>). They control exactly what the agent and credential
                provider do on the logon and lock screens.
            </p>
            <dl class=""help-defs"">
                <dt>Auto-logon</dt>
                <dd>Signs the stored credential in automatically at the logon screen when no one is logged on. Gated by the license and any kiosk schedule.</dd>
                <dt>Auto-unlock</dt>
                <dd>When the console locks (screensaver, Win+L), brings it back without a password by disconnecting and reconnecting the session. Console only — never an RDP session, and only when a user is actually logged");
            WriteLiteral(@" in.</dd>
                <dt>Auto-relogon</dt>
                <dd>After the user logs off or is disconnected, signs the stored credential straight back in.</dd>
                <dt>Lock after logon</dt>
                <dd>Locks the session immediately once auto-logon completes — signed in, but sitting at the lock screen.</dd>
                <dt>Handle legal notice</dt>
                <dd>Clears the pre-logon legal/banner notice (the <code>LegalNoticeCaption</code>/<code>Text</code> policy) so it doesn't block auto-logon. Restores the machine's original when switched off.</dd>
                <dt>Handle Ctrl-Alt-Del</dt>
                <dd>Sets the ""do not require Ctrl-Alt-Del"" policy so the secure-attention prompt doesn't stop hands-free auto-logon. Restores the original when switched off. <strong>Needed on Windows Server</strong> (and on any client build whose policy requires Ctrl-Alt-Del): while the prompt is up, Windows loads no credential provider, so auto-logon cannot run even though the ag");
            WriteLiteral(@"ent checks in normally. Each agent reports whether its machine requires Ctrl-Alt-Del; when one with auto-logon configured does and this option is off, the agent's page shows a warning and the Fleet list marks it <em>needs Ctrl+Alt+Del</em>.</dd>
                <dt>Disable Windows auto-logon</dt>
                <dd>Once the machine has a credential from here, switches off Windows' own registry auto-logon (<code>AutoAdminLogon</code>). Both it and the credential provider try to sign a user in at boot and they don't agree on who, so leaving both on makes the result unpredictable. Only the switch is cleared — any <code>DefaultPassword</code> already in the registry is <strong>reported, not deleted</strong>. Reversible: the original is restored when switched off. Defaults on.</dd>
                <dt>Rotation enabled + schedule</dt>
                <dd>When on, the server rotates the stored credential on the cron schedule below it. A kiosk that hasn't
                    checked in recently (offline, powere");
            WriteLiteral(@"d off) is skipped. Rotating it would change the password before
                    the kiosk can receive it, so it rotates as soon as it's back instead. See <a href=""#credentials"">Credentials &amp; rotation</a>.</dd>
                <dt>Close programs first</dt>
                <dd>Protects the sign-out that rotation performs. An app holding an unsaved-changes dialog stalls a logoff indefinitely, and on an unattended kiosk nobody is there to dismiss it — so the session never cycles and the account locks out anyway. With this on, the agent asks the user's programs to close, then force-closes any that haven't exited after 15 seconds. <strong>Unsaved work in those programs is lost.</strong> Also applies to scheduled logoffs and on-demand resets. Defaults on.</dd>
                <dt>Poll interval (seconds)</dt>
                <dd>How often the agent checks in for config and commands. Shorter = more responsive, more traffic.</dd>
                <dt>Diagnostics</dt>
                <dd>Verbose provider/a");
            WriteLiteral(@"gent logging streamed back to the server. See <a href=""#diagnostics"">Remote diagnostics</a>.</dd>
            </dl>
            <div class=""callout callout-info"">
                <strong>Auto-logon vs auto-unlock vs auto-relogon.</strong> <em>Auto-logon</em> signs in from a cold
                logon screen (nobody logged on). <em>Auto-relogon</em> signs back in after a logoff. <em>Auto-unlock</em>
                returns to an <em>already-signed-in</em> desktop that has locked. You'll often enable auto-logon and
                auto-unlock together for a true walk-up kiosk.
            </div>
        </section>

        <!-- ══════════════════════════════ SCHEDULING ══════════════════════════════ -->
        <section id=""scheduling"" class=""help-sec"">
            <h2>Kiosk scheduling</h2>
            <p>
                Schedules force <strong>logon, logoff or lock</strong> on agents so a kiosk is only signed in when it
                should be. Set one on a group (applies to all members) or o");
            WriteLiteral(@"verride per agent. There are two kinds of
                entry:
            </p>
            <dl class=""help-defs"">
                <dt>Windows (open hours)</dt>
                <dd>
                    A recurring weekly window (pick days + start/end time) or a one-shot date range during which the
                    machine should be signed in. Outside the window, the <strong>closed action</strong> (Log off or
                    Lock) applies and auto-logon is suppressed. Windows that end before they start wrap past midnight.
                </dd>
                <dt>Events</dt>
                <dd>Discrete one-off or weekly actions — Logon, Logoff or Lock — that fire at a specific time.</dd>
            </dl>
            <div class=""callout callout-warn"">
                <strong>All schedule times are the agent's local wall-clock time</strong>, not the server's. A window
                of 08:00–18:00 means 8am–6pm wherever that machine physically sits.
            </div>
            ");
#nullable restore
#line (250,13)-(250,110) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("schedule-editor.png", "The schedule editor: add open-hours windows and discrete logon/logoff/lock events."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <p>
                While a machine is ""closed"" (outside every window), the credential provider offers no logon tile, so
                it simply sits at the logon screen until the next open window — then auto-logon resumes.
            </p>
        </section>

        <!-- ══════════════════════════════ CREDENTIALS ══════════════════════════════ -->
        <section id=""credentials"" class=""help-sec"">
            <h2>Credentials &amp; rotation</h2>
            <p>
                Each agent auto-logs-on with one credential. You set it on the per-agent
                <span class=""pill pill-admin"">Admin</span> <strong>Config</strong> page (or inline from
                <a href=""#fleet"">Fleet</a>). Passwords are stored encrypted and are never echoed back into a form.
            </p>
            <h3>Setting a credential</h3>
            <p>Choose the account type:</p>
            <ul class=""help-list"">
                <li><strong>Domain (Active Directory)</strong> — enter the do");
            WriteLiteral(@"main user; the server can reset it directly (see below).</li>
                <li><strong>Local</strong> — a local Windows account on the machine; the agent applies resets on its next check-in.</li>
            </ul>
            <div class=""callout callout-info"">
                <strong>A domain credential can only go to a domain agent of its own domain.</strong> The account type
                you can assign depends on how the agent enrolled (see
                <a href=""#enrollment-identity"">Agent identity &amp; enrollment</a>): a <strong>workgroup</strong> agent
                is offered <em>local accounts only</em>, and the server refuses a domain credential even if one is
                somehow submitted. On the Config page a workgroup agent simply won't show the Active Directory option,
                and a domain agent shows the domain it authenticated as.
            </div>
            <h3>Reset (generate a new password at the source)</h3>
            <p>
                On <strong>Ag");
            WriteLiteral(@"ent → details</strong>, <span class=""pill pill-admin"">Admin</span> <strong>Reset
                password</strong> generates a policy-compliant password <em>and changes it at the source</em>, so you
                never coordinate a separate directory change:
            </p>
            <ul class=""help-list"">
                <li>
                    <strong>AD accounts</strong> — the server binds a domain controller over LDAPS as a delegated
                    service account, resets the password, and clears any lockout, then pushes the new credential and
                    cycles the session. Configure one service account per domain on
                    <a href=""#settings"">Settings → AD domains</a>.
                </li>
                <li>
                    <strong>Local accounts</strong> — the agent performs the reset on its next poll and the server
                    promotes the new password onto the stored record once acknowledged.
                </li>
            </ul>
      ");
            WriteLiteral(@"      <h3>Scheduled rotation</h3>
            <p>
                Turn on <strong>Rotation enabled</strong> and pick a schedule with the friendly builder
                (Daily / Weekly / Monthly + time + day → it writes a standard cron for you). A background service on
                the server checks every minute and rotates any agent that's due, staggering machines in a group so
                they don't all cycle at once. Both AD and local accounts are supported.
            </p>
            ");
#nullable restore
#line (288,13)-(288,115) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("rotation-schedule.png", "The friendly rotation-schedule builder — choose a frequency and it writes the cron for you."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-warn"">
                <strong>Rotation bounces sessions.</strong> Applying a new password typically forces a
                logoff→logon cycle so it takes effect. Schedule rotations for acceptable maintenance windows and
                stagger across groups.
            </div>
            <h3>Reveal</h3>
            <p>
                <span class=""pill pill-admin"">Admin</span> <strong>Reveal password</strong> shows the stored password
                (AD or local). This is deliberate and gated: it requires the Admin role and writes a row to the
                <strong>credential audit trail</strong> (who, when, which account). Treat reveal access as
                highly sensitive.
            </p>
        </section>

        <!-- ══════════════════════════════ COMMANDS ══════════════════════════════ -->
        <section id=""commands"" class=""help-sec"">
            <h2>Commands</h2>
            <p>
                Most changes are <em>declarative");
            WriteLiteral(@"</em> — you change a setting and agents converge on their next poll.
                <strong>Commands</strong> are the imperative actions you queue against an agent (from its details
                page, <span class=""pill pill-admin"">Admin</span> only). Each command moves through
                <em>Queued → Acknowledged</em> as the agent picks it up and reports the outcome.
            </p>
            <dl class=""help-defs"">
                <dt>rotate</dt><dd>Rotate the auto-logon credential (legacy version-coupled path; prefer Reset for source-of-truth changes).</dd>
                <dt>reset-password</dt><dd>Apply a server-generated password to a local account (the local-reset path).</dd>
                <dt>force-logoff</dt><dd>Log off the current session.</dd>
                <dt>force-logon</dt><dd>Trigger an auto-logon now.</dd>
                <dt>refetch-config</dt><dd>Make the agent re-pull its configuration immediately.</dd>
                <dt>re-enroll</dt><dd>Regenerate the agent's k");
            WriteLiteral(@"eypair/CSR and get a fresh client certificate from the CA.</dd>
                <dt>update-agent</dt><dd>Prompt the agent to update itself.</dd>
            </dl>
            <p>The <strong>Commands</strong> page is a fleet-wide audit trail — what was commanded, by whom, when, and whether it succeeded.</p>
            ");
#nullable restore
#line (307,13)-(307,81) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("commands.png", "The fleet-wide command audit trail."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ DEPLOY ══════════════════════════════ -->
        <section id=""deploy"" class=""help-sec"">
            <h2>Deploying agents <span class=""pill pill-admin"">Admin</span></h2>
            <p>
                The <strong>Deploy</strong> page is the self-service way to onboard a machine. It gives you the two
                things an install needs: the agent installer and an enrollment file.
            </p>
            <ol class=""help-steps"">
                <li><strong>Download the agent MSI</strong> — whichever agent installer sits in the server's <code>agent-package</code> folder. Setup puts the agent that shipped with this server there; to roll out a newer one, drop its MSI beside it. Any file name works (e.g. <code>Syvanex-Autologon-Agent-1.2.3.msi</code>): the server reads each MSI's own product code and version, ignores anything that isn't the agent installer, and serves the highest version. Push uses the same file.</li>
           ");
            WriteLiteral(@"     <li>
                    <strong>Generate the enrollment XML</strong> — pick a target group; the console mints a fresh
                    single-use enrollment token (or lets you paste one) and produces
                    <code>autologon-enroll.xml</code> containing the server address, agent port, token and the CA
                    thumbprint pin. The CA thumbprint is filled in for you.
                </li>
                <li>
                    <strong>Install.</strong> Drop <code>autologon-enroll.xml</code> next to the MSI and run the
                    installer — the agent picks up the sibling file automatically and enrolls on first start, no
                    command-line arguments needed. (Or deliver the XML to <code>C:\ProgramData\Syvanex\AutologonManager\</code>,
                    or pass <code>ENROLL_XML=&lt;path&gt;</code> to <code>msiexec</code>.)
                </li>
                <li>The machine appears in <a href=""#fleet"">Fleet</a> within a poll interval. If the ");
            WriteLiteral(@"token required approval, it waits under <em>Pending approval</em> until you allow-list it.</li>
            </ol>
            ");
#nullable restore
#line (336,13)-(336,94) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("deploy.png", "The Deploy page: download the MSI and generate a group-scoped enrollment file."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

            <h3 id=""push"">Push to many machines</h3>
            <p>
                The <strong>Push</strong> page installs or upgrades the agent on a list of machines for you, over the
                network, using an admin account you type in for that run (it is never stored).
            </p>
            <ol class=""help-steps"">
                <li>List the machines, or <strong>upload a CSV</strong>. Only the first column is read, so an export from
                    AD or an asset register works as-is. A header row and <code>#</code> comments are skipped. Names or IP
                    addresses both work.</li>
                <li><strong>Check machines</strong> first. It changes nothing, and for each machine it reports whether it's
                    reachable, its Windows version, and which agent version is installed, if any. Problems come with a named
                    cause and a fix, for example <em>Name not found</em>, <em>No response on TCP 135</em>, or
                    <em");
            WriteLiteral(@">Access denied</em>.</li>
                <li><strong>Deploy</strong>. A machine without the agent gets a fresh install and turns green only once
                    its agent has <em>checked in</em> with this server. A successful installer run alone doesn't count. A machine
                    that already has the agent is <strong>upgraded in place</strong> and keeps its enrolment. It's marked
                    upgraded only if the installed version really changed; re-pushing the same version is a harmless repair.</li>
            </ol>
            <p class=""muted"">
                Each run gets its own enrolment token, limited to that run's machines and revoked as soon as the run ends.
                A failed agent upgrade rolls the machine back to the version it had. Push needs SMB (445) and WMI/RPC
                (135 plus the dynamic range) to each machine. For a non-domain machine, use a local administrator
                account and set <code>LocalAccountTokenFilterPolicy=1</code> there ");
            WriteLiteral(@"(or use the built-in Administrator).
            </p>

            <h3 id=""uninstall"">Uninstalling</h3>
            <p>
                The agent and the server deliberately behave in opposite ways, because what they hold is very different.
            </p>
            <ul>
                <li>
                    <strong>Agent: wipes by default, no prompt.</strong> Uninstalling (Apps &amp; Features or
                    <code>msiexec /x</code>) removes the agent's cached auto-logon credential, enrollment state, any
                    leftover enrollment XML, logo and logs from <code>C:\ProgramData\Syvanex\AutologonManager\</code>,
                    and its machine identity: the agent's client certificate with its private key, and the pinned
                    internal CA (and the product's empty registry key). If the console had the agent handle the legal notice, Ctrl-Alt-Del or Windows' native auto-logon, an uninstall (with or without <code>PURGE_ON_REMOVE</code>) puts those settings back");
            WriteLiteral(@" to what the machine had before the agent changed them; an upgrade or repair does not. The machine has left the fleet; reinstalling enrolls it again with a new enrollment
                    XML. To keep the data instead, run <code>msiexec /x &lt;agent MSI&gt; /qn PURGE_ON_REMOVE=0</code>.
                    Upgrades and repairs never wipe. Revoke the machine's row in <a href=""#fleet"">Fleet</a> as well;
                    the server is not told about an uninstall.
                </li>
                <li>
                    <strong>Server: keeps by default.</strong> Its data is the fleet's internal CA and the database,
                    and losing the CA means re-enrolling every agent. An interactive uninstall shows an unticked
                    <em>Also remove all settings and data when uninstalling</em> line on the Remove page of the setup wizard (Apps &amp;
                    Features -&gt; Uninstall); tick it to wipe. A silent uninstall keeps everything
                    unless you pa");
            WriteLiteral(@"ss the switch:
                    <code>msiexec /x {ProductCode} /qn PURGE_ON_REMOVE=1</code>. That removes the database, the internal CA,
                    the console certificate, licence data and the server's configuration, plus the product's empty registry
                    keys and the database installer's diagnostic log. A kept database is picked up
                    again by a later reinstall.
                </li>
            </ul>

            <h3 id=""golden-image"">Golden images (sysprep)</h3>
            <p>
                To put the agent in a Windows image, install it on the <strong>reference machine</strong> with
                <code>IMAGEPREP=1</code> and an enrolment file:
            </p>
            <pre class=""mono help-code"">msiexec /i Syvanex-Autologon-Agent.msi /qn IMAGEPREP=1 ENROLL_XML=""C:\Setup\autologon-enroll.xml""</pre>
            <p>
                The agent installs and runs, but it <strong>does not enrol the reference machine</strong>. Its status
      ");
            WriteLiteral(@"          shows <code>image-reference</code>, and restarting the service or rebooting changes nothing. Capture the image
                with <code>sysprep /generalize</code> as usual. Each clone gets a new machine identity from sysprep. Its agent
                notices this on first boot and enrols <em>as that clone</em>, using the enrolment file baked into the image. There's
                no per-clone step and no script to run. A clone that boots before its domain join completes simply
                retries once it has joined.
            </p>
            <ul class=""help-list"">
                <li>Use a dedicated enrolment token for the image. Set its use count and expiry to match the rollout, and revoke it when
                    the image is retired. On domain-joined clones the token alone can't enrol a machine; on workgroup clones it's
                    the only gate.</li>
                <li>To enrol the reference machine itself after all, delete
                    <code>C:\ProgramDa");
            WriteLiteral(@"ta\Syvanex\AutologonManager\image-reference.txt</code>. It enrols within a minute.</li>
                <li><strong>Never capture an image from a machine whose agent has already enrolled.</strong>
                    Uninstall the agent (that wipes its identity) and reinstall it with <code>IMAGEPREP=1</code> first.</li>
            </ul>
        </section>

        <!-- ══════════════════════════════ TOKENS ══════════════════════════════ -->
        <section id=""tokens"" class=""help-sec"">
            <h2>Enrollment tokens <span class=""pill pill-admin"">Admin</span></h2>
            <p>
                An <strong>enrollment token</strong> authorises a new machine to join the fleet. Autologon Manager stores
                only a SHA-256 hash of each token and shows the plaintext <strong>once, at creation</strong> — copy
                it then; it can never be shown again.
            </p>
            <p>When creating a token you can set:</p>
            <ul class=""help-list"">
                <l");
            WriteLiteral(@"i><strong>Expiry</strong> — defaults to 2 days. Lengthen it only to match a planned rollout window.</li>
                <li><strong>Enrollment count cap</strong> — defaults to 1 (one machine), so a leftover copy of the enrollment file is useless once used. For a batch, match the batch size (25 machines → cap 25); it decrements as agents enroll.</li>
                <li><strong>Target group</strong> — so enrolled agents land in the right policy.</li>
                <li><strong>Require admin approval</strong> — the agent enrolls but waits under <em>Pending approval</em> until you allow-list it.</li>
            </ul>
            <p>
                The list shows each token's computed status: <em>active</em>, <em>expired</em>, <em>revoked</em> or
                <em>exhausted</em>. <strong>Revoke</strong> is instant — any further enrollment attempt with that
                token is rejected.
            </p>
            ");
#nullable restore
#line (375,13)-(375,106) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("tokens.png", "Enrollment tokens with computed status. The plaintext is shown only at creation."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-warn"">
                <strong>Tokens are bearer secrets.</strong> Feed the one-time plaintext straight into your secure
                deployment channel (MDM/SCCM secure variable, or the enrollment XML delivered securely). Never leave
                it in a script, image, or ticket, and never commit it to source control.
            </div>
            <div class=""callout callout-info"">
                <strong>A valid token is no longer enough on its own.</strong> For a domain-joined machine the token
                only says <em>which fleet</em> to join — the machine still has to prove <em>who it is</em> with
                Kerberos before it can enroll. See <a href=""#enrollment-identity"">Agent identity &amp; enrollment</a>.
            </div>
        </section>

        <!-- ══════════════════════════════ ENROLLMENT IDENTITY ══════════════════════════════ -->
        <section id=""enrollment-identity"" class=""help-sec"">
            <h2>Agent identit");
            WriteLiteral(@"y &amp; enrollment</h2>
            <p>
                When a machine enrolls, the server decides <strong>how strongly its identity is anchored</strong> from
                how it authenticated — never from anything the machine simply claims about itself. That decision is
                what governs which credentials the agent can later be trusted with.
            </p>

            <h3>Domain agents (the strong path)</h3>
            <p>
                A domain-joined machine authenticates as its own <strong>computer account</strong> (Kerberos) during
                enrollment — automatically, with no key or secret to manage. The server then:
            </p>
            <ul class=""help-list"">
                <li>reads the machine's identity (SID) from that authenticated session, not from the request;</li>
                <li>looks the computer up in Active Directory over LDAPS and takes its <strong>hostname from AD</strong>
                    (<code>dNSHostName</code>), so the name you ");
            WriteLiteral(@"see in the console is the real one and can't be forged;</li>
                <li>records the agent as <strong>domain</strong>-class, bound to that account.</li>
            </ul>
            <p>
                Because the identity is the AD account, a machine that re-enrolls (cert rotation, reinstall, reimage)
                <strong>supersedes</strong> its own previous row instead of leaving a duplicate behind. A domain agent
                may be assigned a domain (Active Directory) credential for <em>its own</em> domain — see
                <a href=""#credentials"">Credentials</a>.
            </p>
            <div class=""callout callout-info"">
                <strong>Requirements for the domain path.</strong> The server must be domain-joined and able to reach a
                domain controller, and the domain must be configured under <a href=""#settings"">Settings → AD domains</a>
                (the same LDAPS connection used for AD password reset). If that directory lookup can't be done at
                ");
            WriteLiteral(@"enrollment time, enrollment is refused rather than trusting an unverified identity.
            </div>

            <h3>Workgroup agents (the fallback)</h3>
            <p>
                A genuinely non-domain machine has no computer account to authenticate as, so it enrolls with its
                install token only and is recorded as <strong>workgroup</strong>-class. This path is deliberately
                weaker, and is made safe by <em>capping what it can be trusted with</em> rather than by pretending to
                verify an identity that has no anchor:
            </p>
            <ul class=""help-list"">
                <li>its hostname is <strong>self-asserted</strong> (there's nothing to check it against), so a duplicate
                    of an existing agent's hostname is <strong>refused</strong> — an attacker can't enroll a second
                    &ldquo;PC01&rdquo; and be mistaken for the real one;</li>
                <li>it can only ever be assigned a <");
            WriteLiteral(@"strong>local</strong> credential — a domain credential is refused
                    (see <a href=""#credentials"">Credentials</a>).</li>
            </ul>
            <p>
                The workgroup path is <strong>off by default</strong>. Turn it on only if you actually have non-domain
                machines to enroll: <a href=""#settings"">Settings → Security → Agent enrollment → <em>Allow workgroup
                (non-domain) enrollment</em></a>. While it is off (&ldquo;domain-only&rdquo;), any machine that can't
                authenticate with Kerberos is refused outright.
            </p>
            ");
#nullable restore
#line (411,13)-(411,136) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("settings-security-enrollment.png", "Settings → Security → Agent enrollment: the off-by-default \"Allow workgroup (non-domain) enrollment\" switch."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-info"">
                <strong>Domain machines never quietly become workgroup agents.</strong> A domain-joined agent that
                momentarily can't reach a domain controller keeps insisting on Kerberos and retries — it will not
                downgrade itself to the weaker class and forfeit its eligibility for a domain credential.
            </div>
            ");
#nullable restore
#line (421,13)-(421,224) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("enrollment-identity.png", "The Fleet list distinguishes domain from workgroup agents: a workgroup badge marks a self-asserted hostname, and a duplicate-name flag appears when two active agents share one."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ PKI ══════════════════════════════ -->
        <section id=""pki"" class=""help-sec"">
            <h2>Certificates between agents and the server</h2>
            <p>
                Autologon Manager runs its own <strong>internal certificate authority</strong>, and it runs it for you.
                Every agent&#8596;server call is secured with mutual TLS: the agent presents a client certificate the CA
                issued at enrollment, and the server checks it against the allow-list. There is no PKI screen to visit
                and nothing to renew on a schedule &mdash; the CA is created on first start, certificates are issued at
                enrollment, and the Dashboard flags any that are approaching expiry.
            </p>
            <p>
                The two things you might actually want to do live on the agent's own page, under
                <strong>Fleet &rarr; (agent)</strong>:
            </p>
            ");
            WriteLiteral(@"<ul class=""help-list"">
                <li><span class=""pill pill-admin"">Admin</span> <strong>Re-enroll</strong> &mdash; issues the agent a fresh
                    2-year certificate. Use it for a certificate that is expiring, lost or suspect; no reinstall, and the
                    cached credential is preserved.</li>
                <li><span class=""pill pill-admin"">Admin</span> <strong>Revoke access</strong> &mdash; drops the agent from
                    the allow-list, so its next check-in is refused immediately. Its record and history are kept. This is
                    the revocation mechanism: instant, with no CRL or OCSP responder to publish or keep online.</li>
            </ul>
            <div class=""callout callout-info"">
                <strong>The one heavy case.</strong> Losing the CA itself &mdash; a server rebuild without a portable
                backup, or a CA key that may have leaked &mdash; invalidates every agent certificate at once, because they
                were");
            WriteLiteral(@" all signed by a CA that no longer exists. Recovery is re-enrolling the whole fleet against the new CA
                thumbprint. Take a <a href=""#backup"">portable backup</a> so a lost server never lands here.
            </div>
            <h3 id=""ca-rotation"">Internal CA rotation <span class=""pill pill-admin"">Admin</span></h3>
            <p>
                The internal CA is valid for 10 years and <strong>replaces itself automatically</strong> as it nears expiry &mdash;
                there is nothing to schedule and no page to visit, and no kiosk is touched. About a year before expiry the server
                creates a new CA, and for a while both the old and the new CA are trusted:
            </p>
            <ol class=""help-steps"">
                <li><strong>Start.</strong> The new CA is created. Agents learn it on their next poll &mdash; the old CA signs a
                    statement vouching for it, and an agent only accepts a successor that a CA it already trusts has vouched for.<");
            WriteLiteral(@"/li>
                <li><strong>Switch over</strong>, once every active agent has confirmed the new CA. The server presents a certificate
                    from the new CA and issues new client certificates from it. Agents renew their own certificates on their next poll.</li>
                <li><strong>Retire the old CA</strong>, once every active agent holds a certificate from the new CA <em>and</em> at
                    least 30 days have passed. The old key is destroyed and agents drop it from their trust store.</li>
            </ol>
            <p>
                Agents that were not seen for 30 days, revoked agents and agents flagged as a possible clone never hold a step back
                (an agent that comes back after the old CA is gone must be re-enrolled). If an agent <em>is</em> holding a step back,
                the <a href=""#settings"">Server Log</a> (category <em>CA rotation</em>) gets a warning, at most once a day, saying
                which step and which agents. The Das");
            WriteLiteral(@"hboard shows a banner only while a rotation is in progress, and in warning
                colour when it is stuck for more than a week or the old CA is close to expiring. If the old CA gets within 30 days of
                expiry the next step is forced, because it would lapse anyway; the log then names the agents that need re-enrolling.
                Enrollment files created before the switch-over keep working until the old CA is retired; after every rotation,
                generate a new enrollment package and take a fresh <a href=""#backup"">backup</a>.
            </p>
            <div class=""callout callout-warn"">
                Automatic rotation is for routine key replacement, <strong>not</strong> for a CA key that may have leaked: until the
                old CA is retired, whoever holds its key is still trusted. For a suspected compromise, re-enroll the fleet against a
                brand-new CA by hand (Operations &sect;6.3 &mdash; there is no console button for this on purpose).
 ");
            WriteLiteral(@"               The thresholds (<code>Pki:RotationLeadDays</code>, <code>MinWindowDays</code>, <code>AgentStaleDays</code>) and the
                on/off switch (<code>Pki:AutoRotation</code>) are settings in the server's configuration.
            </div>
        </section>

        <!-- ══════════════════════════════ CONSOLE TLS CERTIFICATE ══════════════════════════════ -->
        <section id=""console-cert"" class=""help-sec"">
            <h2>Console TLS certificate <span class=""pill pill-admin"">Admin</span></h2>
            <p>
                This is the certificate the <strong>web console serves on port 443</strong> — the padlock in your
                browser. It is separate from the internal CA that secures agent↔server mTLS (see
                <a href=""#pki"">Certificates</a>): this one is a public/enterprise web certificate for the
                people who sign in. You choose <em>how</em> it is obtained on <strong>Settings → Server</strong>
                — all three modes switch live");
            WriteLiteral(@" (no restart):
            </p>
            <ul class=""help-list"">
                <li><strong>Self-signed</strong> (default) — Autologon Manager generates its own certificate so 443 works out of the box. Browsers show a warning because nothing trusts it; fine for testing, not for production. A PFX you place at <code>Console:CertPath</code> is used instead when present.</li>
                <li><strong>Manual</strong> — an external certificate manager (for example <strong>CertOps</strong>) obtains the certificate and <em>pushes</em> it to Autologon Manager over the admin API, or you upload a PFX here. The only mode that accepts a remote push.</li>
                <li><strong>Built-in ACME</strong> — Autologon Manager obtains and auto-renews a free, publicly-trusted Let's Encrypt certificate using <strong>DNS-01</strong>. Fully automatic and needs <em>no inbound ports</em>: it adds the <span class=""mono"">_acme-challenge</span> TXT record via your DNS provider, validates, installs the cert, then deletes th");
            WriteLiteral(@"e record. Renews ~30 days before expiry.</li>
            </ul>

            <h3>Server names, hostname pinning &amp; HSTS</h3>
            <p>
                <strong>Settings → Server</strong> has one name, the <strong>Server FQDN</strong>: the hostname both
                operators and agents use to reach this server (for example <span class=""mono"">autologon.example.com</span>,
                in public or internal DNS - for a server in a public cloud, its public name). It feeds the ACME domain below,
                the two toggles next to it, and the server address agents are given in <strong>Deploy</strong>,
                <strong>Push</strong> and the enrolment file. In <strong>Self-signed</strong> mode the certificate follows it:
                saving a new name re-issues the self-signed certificate for it (plus this machine's own name and localhost)
                straight away, and the server re-issues it at startup if the names no longer match. A
                <code>Console:CertPa");
            WriteLiteral(@"th</code> PFX, a Manual or an ACME certificate is never changed.
            </p>
            <p>
                <strong>Set it before you deploy agents.</strong> Each agent keeps the address it enrolled with, so changing
                the Server FQDN later means redeploying the agents (or updating each agent's configuration), as with other
                products of this kind. Left blank, agents are told <em>this server's own name</em> (its DNS name, or the
                <span class=""mono"">Console:Hostname</span> app setting if set), never the address your browser used. A
                wildcard name (for a wildcard ACME certificate) cannot be dialled, so agents then get this server's own name too.
                An individual enrolment file can still be pointed at another reachable address on the Deploy page.
            </p>
            <ul class=""help-list"">
                <li><strong>Pin to this hostname</strong> — once DNS and a certificate for the external FQDN are both in
        ");
            WriteLiteral(@"            place, this refuses admin/console traffic addressed to anything else (e.g. a raw IP address).
                    Off by default, and a no-op while the FQDN is blank, so turning it on can never lock out a
                    fresh install. Applies immediately, no restart. Agent traffic and the admin API
                    (<span class=""mono"">/api/agent</span>, <span class=""mono"">/api/admin</span>) are always
                    exempt, since both authenticate themselves and are routinely reached by callers that don't
                    know this hostname.</li>
                <li><strong>Enable HSTS</strong> — instructs browsers to only connect over HTTPS from then on.
                    Off by default. Unlike the FQDN and pinning, this needs a <strong>service restart</strong> to
                    take effect either way (on or off) — a stale HSTS policy already cached by a browser is much
                    harder to undo than most settings, so the extra step is deliberate.</li>
  ");
            WriteLiteral(@"          </ul>

            <h3>HTTP/HTTPS ports &amp; restarting the service</h3>
            <p>
                <strong>HTTP port</strong> and <strong>HTTPS port</strong> default to 80/443. The HTTP port always
                redirects to HTTPS — it can't be turned off — and is also where the ACME HTTP-01 challenge (once
                available) would be served, exempt from that redirect. Both, like HSTS, are read once when the service starts, so a change needs a restart to actually take effect — the ports must
                also differ from each other and from the agent (5300/5301) and admin API (5000) ports, checked on
                save so a typo can't take the whole console down at the next restart instead of failing here.
            </p>
            <p>
                The <strong>Restart service</strong> button applies any pending HSTS/port change immediately: it
                schedules a stop+start of the Windows service a few seconds out (giving the response time to reach
  ");
            WriteLiteral(@"              your browser first), then the page polls for the console coming back and reconnects automatically —
                typically a few seconds of unreachability, not a few minutes. If automatic restart isn't available on
                the host, the page says so and the service needs restarting manually instead.
            </p>

            <h3>Setting up built-in ACME (DNS-01)</h3>
            <p>
                Set the <strong>Server FQDN</strong> at the top of the page first (a wildcard like
                <span class=""mono"">*.example.com</span> is allowed) — that's the domain the certificate is issued for,
                shared with hostname pinning below it. Choose <strong>Built-in ACME</strong>, then fill in the account
                email and the <strong>DNS provider</strong> — Cloudflare (API token), AWS Route 53 (access key/secret +
                region), or Azure DNS (tenant/client/secret + subscription/resource-group/zone). <strong>Staging is
                unticked");
            WriteLiteral(@" by default</strong> so Save requests a real certificate; tick it only for a first test (issues
                an untrusted test cert against Let's Encrypt's staging service, avoiding rate limits). Click
                <strong>Save ACME settings</strong>, then <strong>Request / renew certificate now</strong> — after it
                succeeds the padlock turns valid and renewals happen automatically. The provider secret is stored
                encrypted (DPAPI). Click <strong>Test DNS provider</strong> at any time to confirm the saved
                credential can actually create <em>and delete</em> a DNS record — it never contacts Let's Encrypt, so
                it's a fast, safe way to catch a bad or under-permissioned credential before a real request does.
            </p>
            ");
#nullable restore
#line (511,13)-(511,138) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("settings-server.png", "Settings → Server: the Server FQDN/pinning/HSTS panel, the current certificate mode, the remote-push gate, and the admin API token (reveal / copy / rotate)."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

            <h3>Letting an external manager apply the certificate</h3>
            <p>
                In <strong>Manual</strong> mode a tool like CertOps can install and renew the console certificate with
                no local access and no restart. Two things gate it:
            </p>
            <ol class=""help-steps"">
                <li>Set the certificate mode to <strong>Manual</strong> here on <strong>Settings → Server</strong> (takes effect immediately). Remote push is <strong>denied by default</strong> in every other mode — this is what stops a pushed certificate from clashing with the app's own ACME or self-signed certificate.</li>
                <li>Give the tool the <strong>admin API token</strong> from this page (see below). It sends the certificate to <code>PUT /api/admin/console-certificate</code> over HTTPS.</li>
                <li>Autologon Manager validates it, then <strong>hot-swaps it live</strong> — the new certificate is served on the next connection, no restart. A rejec");
            WriteLiteral(@"ted push leaves the current certificate in place, so 443 never goes down.</li>
            </ol>
            <p>
                You can send either a <strong>PFX</strong> or <strong>PEM</strong> (certificate + private key, plus any
                intermediates). Autologon Manager serves the <strong>full chain</strong> — leaf plus intermediates — to
                browsers itself, so you don't need to install intermediates anywhere on the box; a self-signed root in
                the bundle is ignored (never sent).
            </p>

            <h3>Uploading a PFX yourself</h3>
            <p>
                In <strong>Manual</strong> mode the Certificate page also has an <strong>Upload certificate (PFX)</strong>
                panel — pick a PKCS#12/PFX (leaf + key + any intermediates), enter its password if any, and install it
                straight from the console. Same validation and live hot-swap as a remote push.
            </p>

            <h3>One certificate slot per mode</h3");
            WriteLiteral(@">
            <p>
                Each mode keeps its <strong>own</strong> stored certificate — self-signed, Manual (pushed or
                uploaded) and ACME are three separate slots, each encrypted at rest (DPAPI). Switching modes
                therefore <strong>never destroys the other mode's certificate</strong>; it only changes which slot
                is served. Switch a host from <strong>Manual</strong> to <strong>ACME</strong> and the certificate
                you pushed from CertOps stays exactly where it is — an ACME renewal only ever writes the ACME slot.
                Switch back to Manual and that pushed certificate is served again, provided it hasn't expired in
                the meantime.
            </p>
            <p>
                <strong>Within</strong> the Manual slot the most recent write wins: a manual PFX upload and a remote
                push share that one slot, so whichever you did last is what's being served. Either way it's a clean
                hot-");
            WriteLiteral(@"swap with no restart.
            </p>
            <p>
                If the slot for the current mode is empty — or holds a certificate that has expired — the console
                falls back to its self-signed certificate rather than serving nothing. That's also what a fresh
                install serves before its first real certificate arrives. A <em>rejected</em> certificate never
                replaces the working one either, so <strong>443 always keeps serving</strong>.
            </p>

            <h3>The admin API token</h3>
            <p>
                The <code>X-Admin-Token</code> authorises the admin REST API (including the certificate push). It is
                created automatically on first run and stored <strong>encrypted</strong> — never in plain text on disk.
                On this page you can:
            </p>
            <ul class=""help-list"">
                <li><strong>Reveal</strong> &amp; <strong>Copy</strong> — read the current token to configure an integ");
            WriteLiteral(@"ration.</li>
                <li><strong>Rotate</strong> — generate a new token. The old one <em>stops working immediately</em>, so update any integrations (e.g. CertOps) with the new value right after.</li>
            </ul>
            <div class=""callout callout-info"">
                <strong>Which mode should I use?</strong> Use <strong>Built-in ACME</strong> if Autologon Manager manages a
                public domain via a supported DNS provider (fully automatic, no inbound ports). Use <strong>Manual</strong>
                if your own PKI/certificate manager (e.g. CertOps) issues and pushes the certificate. Otherwise the
                <strong>self-signed</strong> default keeps 443 working (with a browser warning) until you're ready.
            </div>
        </section>

        <section id=""cloudflare"" class=""help-sec"">
            <h2>Publishing through Cloudflare or a reverse proxy</h2>
            <p>
                The <strong>console</strong> and the <strong>agents</strong> have");
            WriteLiteral(@" opposite needs, so they are
                published differently. Treat them as two separate decisions.
            </p>

            <h3>The console (port 443) — a normal proxy is fine</h3>
            <p>
                The web console is an ordinary HTTPS site, so it can sit behind Cloudflare (a proxied hostname or a
                Cloudflare Tunnel with an <span class=""mono"">https://</span> service pointing at the server) or any
                TLS-terminating reverse proxy or WAF. Browsers connect to the proxy; the proxy connects to the server.
            </p>
            <ul class=""help-list"">
                <li>Set <strong>Settings → Security → Trusted reverse proxy IP(s)</strong> to the proxy's address (for a
                    Cloudflare Tunnel, the address <span class=""mono"">cloudflared</span> connects from), so the per-IP
                    sign-in throttle sees real client addresses instead of throttling everyone together.</li>
                <li>Set the <strong>Server FQDN<");
            WriteLiteral(@"/strong> in <strong>Settings → Server</strong> to the public hostname people
                    type. If you use <strong>hostname pinning</strong> it must be exactly that name, since it is the Host
                    header the console receives.</li>
                <li>Agents are given the same Server FQDN, but the agent ports (5300/5301, mutual TLS) do not pass through
                    an HTTPS proxy or tunnel. Make that name reach the server's agent ports directly for agents - split DNS
                    on the LAN, a port forward, or a proxy that passes raw TCP (see below) - or point individual enrolment
                    files at a reachable address on the Deploy page.</li>
                <li>The server's own certificate (self-signed, manual or built-in ACME) is what the proxy sees on the
                    origin side. A tunnel with an <span class=""mono"">https://</span> origin may need ""No TLS Verify""
                    when the origin certificate is self-signed.</li>
            <");
            WriteLiteral(@"/ul>

            <h3>Windows Firewall rules on the server</h3>
            <p>
                When the server service starts it creates four inbound <strong>allow</strong> rules in Windows
                Firewall, all in the group <span class=""mono"">Syvanex Autologon Manager Server</span>:
                <span class=""mono"">Agent poll (mTLS)</span> (default TCP 5300), <span class=""mono"">Agent enrollment</span>
                (5301), <span class=""mono"">Console HTTPS</span> (443) and <span class=""mono"">Console HTTP redirect</span> (80).
                The rule names carry no port number: if you change a port in Settings → Server (or the agent ports in the
                configuration file), the same rule follows the new port the next time the service restarts, which is also
                when the port itself changes. The admin API port (5000) is loopback-only and is never opened.
            </p>
            <p>
                The rules are removed when you uninstall the server (not when ");
            WriteLiteral(@"you upgrade or repair it). The agent creates
                none: it only connects outward, which Windows allows by default. If you manage firewall rules centrally
                (Group Policy, Intune), set <span class=""mono"">Firewall:ManageRules</span> to <span class=""mono"">false</span>
                (environment variable <span class=""mono"">Firewall__ManageRules=false</span>) and the server creates and changes
                nothing; you then open the ports yourself. You may restrict or disable one of the rules, for example to
                limit it to your management network, and the server will keep your change (it only keeps the port number
                right). The rules open the ports on this host only: a router or network firewall in front of it still has
                to allow the traffic.
            </p>

            <h3>The agent ports (5300 and 5301) — never terminate TLS</h3>
            <p>
                Agents authenticate with <strong>mutual TLS</strong>. The server mu");
            WriteLiteral(@"st see each agent's own client
                certificate, and each agent checks that the server's certificate comes from the product's internal CA
                under the fixed name <span class=""mono"">agent.autologon.internal</span>. A proxy that terminates TLS
                (Cloudflare's normal HTTP proxy, a WAF, an inspecting firewall) replaces both certificates, so agents
                fail to enrol or poll. That is the security model working, not a fault to work around.
            </p>
            <p>
                Cloudflare's normal proxy only carries a short list of HTTP(S) ports, so 5300 and 5301 are not
                reachable through a proxied hostname at all. To carry agents across the internet you need a path that
                passes the bytes through untouched (layer 4):
            </p>
            <ul class=""help-list"">
                <li><strong>Direct port forward</strong> — publish 5300 and 5301 on your firewall, ideally restricted to
                    the net");
            WriteLiteral(@"works your agents come from. The server refuses any connection without a valid client
                    certificate (5301 serves enrolment only), so exposure is limited, but treat the ports as internet
                    facing.</li>
                <li><strong>VPN or private network</strong> (for example Cloudflare WARP) — keep the agent ports private
                    and put remote machines on the network.</li>
                <li><strong>Cloudflare Tunnel with TCP routes</strong> — possible, but every remote machine must run
                    <span class=""mono"">cloudflared access tcp</span> as a local helper, and the agent's server URL then
                    points at that local listener. A tunnel TCP route is not a public port: a client without
                    <span class=""mono"">cloudflared</span> cannot connect to it. See the two cautions below.</li>
                <li><strong>Cloudflare Spectrum</strong> — proxies raw TCP on a public hostname with no client software
            ");
            WriteLiteral(@"        (an Enterprise-tier feature).</li>
            </ul>
            <div class=""callout callout-warn"">
                <strong>Two cautions for Cloudflare Tunnel TCP routes.</strong>
                (1) Each TCP service needs <em>its own hostname</em>. Cloudflare matches a request to the first rule for
                a hostname, so if the console's <span class=""mono"">https://</span> rule and your
                <span class=""mono"">tcp://</span> rules share one hostname, the HTTPS rule wins every time and the TCP
                rules never receive traffic (the client logs <span class=""mono"">websocket: bad handshake</span>). Use,
                for example, <span class=""mono"">agent.example.com</span> for 5300 and
                <span class=""mono"">enroll.example.com</span> for 5301.
                (2) Machines on the same network as the server should keep using the server's internal address. Only
                machines outside it need the tunnel.
            </div>
            <p>
     ");
            WriteLiteral(@"           Agents trust the internal CA and the fixed name above, not the hostname in the URL, so the certificate name
                never matters to them. What an agent needs is a <em>server address it can reach</em>: the
                <strong>Server FQDN</strong>, set when it enrols (the enrolment file). Changing it later means redeploying the
                agents or updating each agent's configuration. Agents outside the network that name reaches need a per-file
                override on the Deploy page to an address they can reach (the tunnel or port-forward hostname).
            </p>
            <p class=""page-sub"">
                Status: the console behind a Cloudflare Tunnel (HTTPS route, with a Let's Encrypt certificate on the server) has been tested with a real sign-in. The agent TCP-route
                approach above follows Cloudflare's documented behaviour, and the pitfall in caution (1) was reproduced;
                a full agent enrolment and poll across a Cloudflare TCP ro");
            WriteLiteral(@"ute has not yet been validated end to end.
            </p>
        </section>

        <!-- ══════════════════════════════ DIAGNOSTICS ══════════════════════════════ -->
        <section id=""diagnostics"" class=""help-sec"">
            <h2>Remote diagnostics <span class=""pill pill-admin"">Admin</span></h2>
            <p>
                When an agent misbehaves you can diagnose it <strong>without touching the machine</strong>. Turn on
                diagnostics and the agent (and its credential provider) start verbose logging and stream those logs
                back to the server for you to read in the console.
            </p>
            <ol class=""help-steps"">
                <li>Open the agent's <strong>Diagnostics</strong> page and <strong>Enable diagnostics</strong> (or set it as a group default on Group → Edit).</li>
                <li>The agent picks up the flag on its next poll and begins logging its logon-screen decisions and agent activity.</li>
                <li>Reproduce the i");
            WriteLiteral(@"ssue on the machine (an RDP attempt, a reboot for provider-side logs, etc.).</li>
                <li>Read the streamed lines right on the page (or download them).</li>
                <li><strong>Disable</strong> when done — collection stops and the server-held logs are purged.</li>
            </ol>
            ");
#nullable restore
#line (586,13)-(586,120) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("diagnostics.png", "The per-agent Diagnostics page: toggle plus a live viewer of the streamed provider and agent logs."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-info"">
                <strong>Off by default.</strong> Production installs write and stream nothing until you enable it.
                Logs contain usernames and session layout but <em>never passwords</em>; they're Admin-only in the
                console, size-capped on the client, and retention-capped on the server.
            </div>
        </section>

        <!-- ══════════════════════════════ SETTINGS ══════════════════════════════ -->
        <section id=""settings"" class=""help-sec"">
            <h2>Settings <span class=""pill pill-admin"">Admin</span></h2>
            <p>Settings is split into sub-pages:</p>
            <dl class=""help-defs"">
                <dt>General</dt>
                <dd>Console-wide <strong>time zone</strong> and <strong>date/time format</strong>. Applied to every timestamp shown; times are stored in UTC and only converted for display, so changing these never alters stored data. On a new install they start from the serve");
            WriteLiteral(@"r machine's own time zone and regional date/time style (anything it cannot match falls back to ISO dates and 24-hour time); change them here at any time.</dd>
                <dt>Authentication</dt>
                <dd>
                    Configure <strong>SSO / OIDC</strong> and the console-wide <strong>MFA policy</strong>. You can
                    define several providers but exactly <strong>one is active</strong> (its button shows on the
                    login page); use <strong>Activate</strong> to switch. Pick a provider type (Okta / Entra ID /
                    Google / ADFS / Generic) to seed the authority shape, scopes and claim mapping, enter Authority +
                    Client ID + Client secret, and use <strong>Test discovery</strong> before enabling. Changes take
                    effect immediately — no restart. Secrets are stored encrypted and never shown again. For what to
                    do on the identity provider's own side first, see
                    <a href=""");
            WriteLiteral(@"#provider-setup"">Setting up each identity provider</a> below. MFA:
                    <strong>Require MFA</strong> and, optionally, <strong>Apply to local accounts only</strong> — see
                    <a href=""#accounts"">Accounts &amp; MFA</a>.
                </dd>
                <dt>AD domains</dt>
                <dd>Per-domain settings for <strong>server-side AD password reset</strong>: domain FQDN, LDAPS host/port, and a delegated service account (bind secret stored encrypted). Use <strong>Test</strong> to confirm the bind + LDAPS reachability. Needed before AD reset/rotation works — see <a href=""#credentials"">Credentials</a>.</dd>
                <dt>Role mappings</dt>
                <dd>
                    Map an <strong>IdP group → role</strong> (Admin or Users), defined <strong>per provider, on
                    that provider's own edit page</strong> (group claim values differ by IdP, so a mapping belongs
                    to exactly one provider). A user's role is the highest ac");
            WriteLiteral(@"ross their matched groups; no match
                    (and no bootstrap admin) means access is denied — unless that provider has a Default role set,
                    see below. While creating a brand-new provider, add any mappings you already know right there
                    on the same form (a <strong>Group value</strong> + <strong>Role</strong> row, with
                    <strong>Add row</strong> for more) — they're created together with the provider the moment you
                    click <strong>Save provider</strong>, no separate trip back to add them afterwards. More can
                    always be added (or removed) later from that same provider's edit page.
                    <div class=""callout callout-info"" style=""margin-top:10px"">
                        <strong>Example — ADFS, two AD groups.</strong> Suppose your AD has security groups
                        <span class=""mono"">RES-LM-Admins</span> and <span class=""mono"">RES-LM-Users</span>, and you
                       ");
            WriteLiteral(@" want console access to follow them. On the ADFS provider's Add/Edit page, add two Role
                        mapping rows: Group value <span class=""mono"">RES-LM-Admins</span> → Role
                        <strong>Admin</strong>, and Group value <span class=""mono"">RES-LM-Users</span> → Role
                        <strong>Users</strong>. Anyone in <span class=""mono"">RES-LM-Admins</span> signs in as an
                        Admin; anyone in <span class=""mono"">RES-LM-Users</span> (but not the Admins group) signs in
                        as Users; anyone in neither is refused. Membership in both maps to
                        <strong>Admin</strong> — the highest role always wins. The exact text to type as the
                        <strong>Group value</strong> is whatever that IdP actually sends: for ADFS this is the AD
                        group's <em>name</em> (not a GUID) under its stock WS-* group claim, matching what's shown
                        in <a href=""#settings"">Settings → Serv");
            WriteLiteral(@"er Log</a> after a real sign-in if you're ever unsure
                        what value to enter.
                    </div>
                    ");
#nullable restore
#line (649,21)-(649,125) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
               Write(Shot("role-mapping-example.png", "Role mappings on a provider's Add/Edit page: a Group value and Role per row, with Add row for more."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                </dd>
                <dt>Default role for unmatched sign-ins</dt>
                <dd>
                    Per-provider (Add/Edit provider page, below Role mappings). Normally a sign-in whose
                    groups match no mapping is refused — deliberately, so a stray or unconfigured group
                    never grants a session. Setting a default role changes that for <strong>one
                    provider only</strong>: a <strong>brand-new</strong> identity through it is
                    provisioned at that role instead of refused. Useful for a provider that sends no
                    group claim at all (Google, for example — see its walkthrough above).
                    <br /><br />
                    It is deliberately a <strong>one-time</strong> decision, not a policy that keeps
                    reapplying itself: a <strong>returning</strong> person keeps whatever role they
                    already have — even if an admin has since promoted them to A");
            WriteLiteral(@"dmin on
                    <a href=""#settings"">Settings → Users</a> — rather than being reset to the default on
                    every sign-in that still has no group match. Only an actual group→role match ever
                    changes an existing person's role, and it always takes priority over both the
                    default and whatever role they currently hold.
                    <br /><br />
                    A provider with no default role configured is entirely unaffected by any of this —
                    it stays exactly as strict as before this setting existed, for new and returning
                    identities alike.
                </dd>
                <dt>Users</dt>
                <dd>Manage <strong>local operator accounts</strong>: create, reset password, change role, enable/disable, delete (with self-lockout guards).</dd>
                <dt>Security</dt>
                <dd>
                    Local account lockout, per-IP login rate limiting, and password p");
            WriteLiteral(@"olicy. (MFA policy
                    moved to <strong>Authentication</strong> above.) The rate-limiting panel lists every
                    IP currently mid-window, with a <strong>Clear window</strong> button to unblock one
                    immediately instead of waiting it out. If the console sits behind a reverse proxy,
                    set <strong>Trusted reverse proxy IP(s)</strong> — otherwise every client shares the
                    proxy's IP and gets throttled together; only X-Forwarded-For from a listed proxy's
                    direct connection is trusted, so it can't be spoofed to dodge the throttle.
                    Also here: <strong>Agent enrollment → Allow workgroup (non-domain) enrollment</strong>
                    — off by default (domain-only); turn it on only for fleets with genuinely non-domain
                    machines. See <a href=""#enrollment-identity"">Agent identity &amp; enrollment</a>.
                </dd>
                <dt>License</dt>
        ");
            WriteLiteral("        <dd>Upload/replace the license and view seat usage — see <a href=\"#licensing\">Licensing</a>.</dd>\r\n            </dl>\r\n            ");
#nullable restore
#line (678,13)-(678,108) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("settings-providers.png", "Settings → Authentication, with the SSO provider list and MFA policy."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-info"">
                Each identity provider must register the console callback URL <code>https://&lt;host&gt;/signin-oidc</code>
                (and post-logout <code>/signout-callback-oidc</code>). A sign-in that reaches the IdP but is rejected
                on the redirect URI means this hasn't been registered.
            </div>
        </section>

        <!-- ══════════════════════════════ PROVIDER SETUP ══════════════════════════════ -->
        <section id=""provider-setup"" class=""help-sec"">
            <h2>Setting up each identity provider <span class=""pill pill-admin"">Admin</span></h2>
            <p>
                Before filling in a provider on <a href=""#settings"">Settings → Authentication</a>, the identity
                provider itself needs an application/client registered for this console — that's what gives you
                the <strong>Client ID</strong>, <strong>Client secret</strong> and <strong>Authority</strong> the
        ");
            WriteLiteral(@"        Add provider form asks for. Everywhere below, <code>&lt;host&gt;</code> is the hostname this
                console is reached at (the same one already showing in your browser's address bar).
            </p>

            <h3>Okta</h3>
            <ol class=""help-steps"">
                <li>Sign in to the Okta Admin Console, then go to <strong>Applications → Applications → Create App Integration</strong>.</li>
                <li>Choose <strong>OIDC – OpenID Connect</strong>, then <strong>Web Application</strong>, and continue.</li>
                <li>Name it (e.g. ""Syvanex Autologon Manager""). Under <strong>Sign-in redirect URIs</strong> add <code>https://&lt;host&gt;/signin-oidc</code>; under <strong>Sign-out redirect URIs</strong> add <code>https://&lt;host&gt;/signout-callback-oidc</code>.</li>
                <li>Under <strong>Assignments</strong>, assign the app to whichever users or groups should be able to sign in.</li>
                <li>Save. The app's <strong>General</strong> ");
            WriteLiteral(@"tab now shows a <strong>Client ID</strong> and <strong>Client secret</strong> — copy both.</li>
                <li>Note your org's issuer, e.g. <code>https://your-org.okta.com</code> — that's the <strong>Authority</strong> field back here.</li>
                <li>
                    Only if you plan to map IdP groups to console roles: <strong>Security → API → Authorization Servers
                    → default → Claims → Add Claim</strong>. Name it <span class=""mono"">groups</span>, type
                    <strong>ID Token</strong>, value type <strong>Groups</strong>, and set a filter that matches the
                    groups you care about (a regex of <span class=""mono"">.*</span> includes all of them). Save.
                </li>
            </ol>
            <p>
                Back here: <strong>Add provider</strong> → <strong>Okta</strong> seeds the Authority shape and
                scopes automatically — fill in the Client ID/secret from step 5, tick the <span class=""mono"">groups</span>");
            WriteLiteral(@"
                scope if you did step 7, <strong>Test discovery</strong>, then <strong>Save provider</strong>. Add
                <a href=""#settings"">Role mappings</a> for the group names Okta sends.
            </p>

            <h3>Microsoft Entra ID</h3>
            <ol class=""help-steps"">
                <li>In the Azure Portal go to <strong>Microsoft Entra ID → App registrations → New registration</strong>.</li>
                <li>Name it, and pick <strong>Accounts in this organizational directory only</strong> unless you specifically need multi-tenant.</li>
                <li>Under <strong>Redirect URI</strong> choose platform <strong>Web</strong> and enter <code>https://&lt;host&gt;/signin-oidc</code>, then Register.</li>
                <li>On the app's <strong>Overview</strong> page, copy the <strong>Application (client) ID</strong> and <strong>Directory (tenant) ID</strong>.</li>
                <li><strong>Certificates &amp; secrets → New client secret</strong> — copy the <strong>Val");
            WriteLiteral(@"ue</strong> immediately; Azure only shows it once.</li>
                <li>
                    <strong>Authentication</strong> blade → under the Web platform, add a <strong>Front-channel logout
                    URL</strong> of <code>https://&lt;host&gt;/signout-callback-oidc</code>.
                </li>
                <li>
                    Only if you plan to map IdP groups to console roles: <strong>Token configuration → Add groups
                    claim</strong> (Security groups, or All groups). If a user belongs to more than ~200 groups Entra
                    omits the claim and sends an overage indicator instead. The console handles that: it asks
                    Microsoft Graph for the user's groups with their own sign-in token. That needs the delegated
                    <strong>User.Read</strong> permission (API permissions, then admin consent) and
                    <span class=""mono"">User.Read</span> added to this provider's scopes. If the lookup fails the
            ");
            WriteLiteral(@"        sign-in is refused and the Server Log says why. App roles also work and avoid the lookup
                    (App registrations → App roles → define roles; Enterprise applications → your app → Users and
                    groups → assign them; request the <span class=""mono"">roles</span> scope here rather than
                    <span class=""mono"">groups</span>).
                </li>
                <li>
                    <strong>API permissions</strong> → click <strong>Grant admin consent for &lt;your tenant&gt;</strong>
                    and confirm. Many tenants block individual users from consenting to an app themselves, so without
                    this step every sign-in attempt stops at Microsoft's ""needs admin approval"" page instead of ever
                    reaching this console — this applies even for the basic openid/profile/email scopes, not just the
                    groups claim above.
                </li>
            </ol>
            <p>
                Back ");
            WriteLiteral(@"here: Authority is <code>https://login.microsoftonline.com/&lt;tenant-id&gt;/v2.0</code> (the
                Entra ID preset fills in the placeholder — replace <span class=""mono"">&lt;tenant-id&gt;</span> with
                your Directory ID from step 4).
            </p>

            <h3>Google Workspace</h3>
            <ol class=""help-steps"">
                <li>In the Google Cloud Console go to <strong>APIs &amp; Services → OAuth consent screen</strong> and configure it if you haven't (choose <strong>Internal</strong> to restrict sign-in to your Workspace domain).</li>
                <li><strong>APIs &amp; Services → Credentials → Create Credentials → OAuth client ID</strong>, application type <strong>Web application</strong>.</li>
                <li>Under <strong>Authorized redirect URIs</strong> add <code>https://&lt;host&gt;/signin-oidc</code>, then Create.</li>
                <li>Copy the <strong>Client ID</strong> and <strong>Client secret</strong> shown.</li>
            </ol>
     ");
            WriteLiteral(@"       <div class=""callout callout-warn"">
                Google's OIDC tokens carry no group-membership claim at all — <a href=""#settings"">Role mappings</a>
                can't key off a Google group for this provider. Set a <strong>Default role</strong> for this
                provider (Add/Edit provider page, below Role mappings) so a first-time Google sign-in is
                auto-provisioned instead of refused — see <a href=""#settings"">Default role for unmatched
                sign-ins</a> for exactly how that behaves. The bootstrap-admin list and manually setting a
                role on <a href=""#settings"">Settings → Users</a> still both work too, if you'd rather not
                auto-provision anyone.
            </div>
            <p>Back here: Authority is always <code>https://accounts.google.com</code> — the Google preset fills it in for you.</p>

            <h3>ADFS</h3>
            <ol class=""help-steps"">
                <li>On the ADFS server, open <strong>AD FS Managemen");
            WriteLiteral(@"t → Application Groups → Add Application Group</strong>.</li>
                <li>Pick the <strong>Web browser accessing a web application</strong> template and name it. This creates a client and a matching Web API together.</li>
                <li>On the client step, set <strong>Redirect URI</strong> to <code>https://&lt;host&gt;/signin-oidc</code>. Note the generated <strong>Client Identifier</strong>.</li>
                <li>Choose <strong>Generate a shared secret</strong> and copy it immediately — it's shown once, and is the <strong>Client secret</strong> back here.</li>
                <li>
                    On the Web API step, add an <strong>Issuance Transform Rule</strong> using the
                    <strong>""Send LDAP Attributes as Claims""</strong> template, attribute store
                    <strong>Active Directory</strong>, mapping <span class=""mono"">Display-Name</span> →
                    outgoing claim type <span class=""mono"">Name</span> and (optionally)
                    <sp");
            WriteLiteral(@"an class=""mono"">E-Mail-Addresses</span> → <span class=""mono"">mail</span> or
                    <span class=""mono"">email</span>. Without this, sign-in still works, but the display name and
                    email this app shows come from whatever ADFS's default Windows Authentication claim already
                    carries — which is the raw <span class=""mono"">DOMAIN\samAccountName</span> logon name, not a
                    real display name, and typically no email at all. <strong>No rule is needed for group
                    membership</strong> — once <span class=""mono"">allatclaims</span> (next step) is granted, ADFS
                    includes AD group membership in the token automatically. Only add a custom ""Send Group
                    Membership as a Claim"" rule if you'd rather map groups to a friendlier claim name (e.g.
                    <span class=""mono"">role</span>) than the WS-* URI ADFS uses by default.
                </li>
                <li>
                    On the sa");
            WriteLiteral(@"me Web API's scope/access-control settings, make sure the client is permitted the
                    <span class=""mono"">allatclaims</span> scope. ADFS trims an OIDC token down to a minimal default
                    claim set unless this is granted — without it, none of the claim rules from the previous step
                    actually reach the token, regardless of what's configured.
                </li>
            </ol>
            <div class=""callout callout-info"">
                This is why the Add provider form ticks <span class=""mono"">allatclaims</span> (not
                <span class=""mono"">groups</span> — ADFS doesn't implement that scope) by default for ADFS, and why
                the Groups claim field defaults to the WS-* claim-type URI
                <code>http://schemas.xmlsoap.org/claims/Group</code> — that's what ADFS's own stock rule set sends
                group membership under once <span class=""mono"">allatclaims</span> is granted, with <strong>no
                clai");
            WriteLiteral(@"m-rule configuration needed on the ADFS side at all</strong>. If you added a custom rule
                mapping groups to a friendlier claim name instead (e.g. <span class=""mono"">role</span>), change
                the Groups claim field to match whatever name you used. Either way,
                <span class=""mono"">allatclaims</span> must be granted or no group claim reaches the token at all.
                See <a href=""#settings"">Role mappings</a> for wiring an AD group to a console role once claims are
                flowing.
            </div>
            <div class=""callout callout-warn"">
                <strong>Display name shows a raw <span class=""mono"">DOMAIN\username</span>, not a real name?</strong>
                That means no LDAP-attribute rule is sending <span class=""mono"">Display-Name</span> under the
                <span class=""mono"">Name</span> claim yet — add the rule from the step above. If you already added
                it and still see the raw account name (or the name");
            WriteLiteral(@" flips between the two on different sign-ins),
                check for a <strong>second</strong> rule also issuing a claim under the same outgoing type
                <span class=""mono"">Name</span> (a default Windows Authentication passthrough of the account name is
                the usual culprit) — ADFS includes claims from every matching rule in the token, and this app just
                reads whichever one comes first, so having two rules issue the same claim type is never reliable.
                Keep exactly one rule issuing <span class=""mono"">Name</span>. And whatever value actually appears
                is only ever what's genuinely set on that AD account's <span class=""mono"">Display-Name</span> /
                <span class=""mono"">E-Mail-Addresses</span> attributes — a blank AD attribute means a blank (or
                missing) claim, not an app or ADFS problem.
            </div>
            <p>
                Back ");
            WriteLiteral(@"here: Authority is your federation service name, e.g. <code>h");
            WriteLiteral(@"ttps://fs.contoso.com/adfs</code>.
                If <strong>Test discovery</strong> fails, some ADFS setups need an explicit
                <strong>Metadata address</strong> pointing at
                <code>https://fs.contoso.com/adfs/.well-known/openid-configuration</code>.
            </p>

            <h3>Generic OIDC</h3>
            <p>
                For anything else, the shape is the same everywhere: register a confidential web application client
                with the provider, set its redirect URI to <code>https://&lt;host&gt;/signin-oidc</code> and its
                post-logout redirect to <code>https://&lt;host&gt;/signout-callback-oidc</code>, and note the
                <strong>issuer URL</strong>, <strong>Client ID</strong> and <strong>Client secret</strong> it gives
                you for the Authority/Client ID/Client secret fields here. If you plan to use
                <a href=""#settings"">Role mappings</a>, check that provider's own documentation for whether (and
 ");
            WriteLiteral(@"               under what claim name) it exposes group membership — enter that name in the <strong>Groups
                claim</strong> field on the Edit page.
            </p>
        </section>

        <!-- ══════════════════════════════ ACCOUNTS ══════════════════════════════ -->
        <section id=""accounts"" class=""help-sec"">
            <h2>Accounts, roles &amp; MFA</h2>
            <h3>Roles</h3>
            <ul class=""help-list"">
                <li><strong>Users</strong> — full operational control of the fleet: agents, groups, commands, deploy/push, credential reset &amp; reveal. Cannot change console configuration — the Settings area (providers, MFA policy, AD domains, operator accounts, agent tokens, security policy, the console certificate, licensing) is hidden and its actions are refused.</li>
                <li><strong>Admin</strong> — everything Users can do, plus Settings.</li>
            </ul>
            <h3>How identity works</h3>
            <p>
                An operat");
            WriteLiteral(@"or is anchored on their <strong>UPN</strong>, so the same person signing in via any provider
                (or a local account) resolves to one account. SSO users' email and display name are synced from their
                identity provider on each login; their role comes from the provider's <a href=""#settings"">role mappings</a>
                (or the bootstrap-admin list).
            </p>
            <h3>Your profile</h3>
            <p>
                <strong>My profile</strong> (in the username dropdown, top-right) lets local users edit their display
                name/email, change their password, and enroll or disable MFA. SSO users see those fields as read-only
                (""managed by your IdP"").
            </p>
            <h3>Multi-factor authentication (TOTP and passkeys)</h3>
            <p>
                Local accounts can enroll <strong>either or both</strong> of two MFA factors from My profile — a TOTP
                authenticator app, and/or a <strong>passkey</str");
            WriteLiteral(@"ong> (a hardware security key, or a platform passkey
                like Windows Hello, Touch ID or a phone). Either one alone satisfies sign-in, so enrolling both gives
                you a working backup if you ever lose the other (a phone, or a security key).
            </p>
            <ul class=""help-list"">
                <li><strong>Authenticator app (TOTP)</strong> — scan the QR code (or type the manual key) into an app
                    like Microsoft/Google Authenticator, then confirm a code.</li>
                <li><strong>Passkey</strong> — click <strong>Add a passkey</strong>, give it a label (e.g. ""YubiKey"" or
                    ""iPhone""), and follow your browser/device prompt. You can register several; each is listed with a
                    <strong>Remove</strong> action.</li>
            </ul>
            <p>
                When policy requires MFA, local users without any factor are forced to enroll at next sign-in, and
                login gains a second-step prompt ");
            WriteLiteral(@"— if you've enrolled both, you'll get a choice of which to use. For
                SSO, MFA is the identity provider's job (per-provider <em>Require MFA</em>, optionally with step-up).
                With <em>Require MFA</em> on, a sign-in counts as MFA only when the identity provider says so
                explicitly (<code>amr</code> contains <code>mfa</code>; ADFS's <code>multipleauthn</code>; Entra's
                <code>ngcmfa</code>), when its <code>amr</code> methods cover two different factor types (for example a
                password plus a one-time code), or when <code>acr</code> is a multi-factor level such as Okta's
                <code>urn:okta:loa:2fa:any</code> or a level you set in the provider's <em>acr_values</em>. Single-factor
                methods such as Windows Integrated (<code>wia</code>) are refused; the Server Log shows what arrived.
            </p>
            ");
#nullable restore
#line (744,13)-(744,113) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("profile-mfa.png", "MFA enrollment on My profile: scan the QR code and confirm a code, or add a passkey."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            <div class=""callout callout-info"">
                A passkey is bound to the exact hostname you used to reach the console when you registered it (this is
                how WebAuthn works everywhere, not an Autologon Manager limitation). If you reach the console under more
                than one name — an alias, a load balancer, after switching certificate mode — register a passkey once
                per hostname, or rely on TOTP as the hostname-independent factor.
            </div>
            <h3>Admin: resetting a user's MFA <span class=""pill pill-admin"">Admin</span></h3>
            <p>
                If someone loses their phone or security key and can't complete their own second step, an Admin can
                clear it for them from <strong>Settings → Users → Reset MFA</strong> (shown for local accounts with
                MFA enrolled). This clears <strong>every</strong> factor — TOTP and all passkeys — and the user
                re-enrolls from My profile before t");
            WriteLiteral(@"heir next MFA-gated sign-in. It does not touch their password.
            </p>
        </section>

        <!-- ══════════════════════════════ BREAK-GLASS ══════════════════════════════ -->
        <section id=""break-glass"" class=""help-sec"">
            <h2>Emergency admin recovery</h2>
            <p>
                If a <strong>bootstrap admin</strong> account (one named in <code>Authentication:BootstrapAdmins</code>
                — <code>admin</code> by default) loses both its password <em>and</em> its MFA factors, there's no way
                to recover it through the web console — that's the whole point of requiring a password and MFA. Recovery
                is a <strong>command run locally on the server itself</strong>, deliberately outside the web app:
            </p>
            <ul class=""help-list"">
                <li>It only works if you (or your support contact, walking you through it) already have OS-level
                    access to the server — that access <em>is</em>");
            WriteLiteral(@" the authorization check. There is no additional
                    in-app permission gate.</li>
                <li>It only ever targets a <strong>bootstrap admin</strong> UPN — one actually listed in
                    <code>Authentication:BootstrapAdmins</code> right now. It refuses any other account, even a local
                    admin created later on the Users page.</li>
            </ul>
            <h3>Running it</h3>
            <p>
                From an elevated command prompt <strong>on the server</strong>, in the install directory
                (<code>C:\Program Files\Syvanex\AutologonManager\Server</code> by default):
            </p>
            <pre class=""mono help-code"">Syvanex.Autologon.Server.exe break-glass --upn admin --new-password ""Your-New-Password-9!""</pre>
            <p>
                Omit <code>--new-password</code> and it generates a strong random one and prints it once — write it
                down, it isn't stored or shown again. Either way, the comm");
            WriteLiteral(@"and:
            </p>
            <ul class=""help-list"">
                <li>Sets the new password (must-change is forced, same as any other reset).</li>
                <li>Clears TOTP and every registered passkey, so the account signs in with just the new password and
                    re-enrolls MFA from My profile afterward.</li>
                <li>Logs the action prominently (Windows Event Log) — this is a sensitive action and it's meant to be
                    visible, not quiet.</li>
            </ul>
            <div class=""callout callout-warn"">
                This is a <strong>real credential reset</strong>, not a preview — there's no confirmation prompt and
                no undo. Double-check the UPN before running it.
            </div>
        </section>

        <!-- ══════════════════════════════ BACKUP & DR ══════════════════════════════ -->
        <section id=""backup"" class=""help-sec"">
            <h2>Backup &amp; disaster recovery <span class=""pill pill-admin"">Admin");
            WriteLiteral(@"</span></h2>
            <p>
                The server encrypts everything sensitive with a key that belongs to its Windows installation. This includes
                the certificate authority your kiosks trust, kiosk passwords, the AD service account, SSO secrets and the
                licence. A plain database backup therefore only restores onto the <em>same</em> machine. To recover
                onto a <strong>new</strong> server (failed hardware, OS reinstall, a move to a new VM) without
                touching a single kiosk, take a <strong>portable backup</strong>:
            </p>
            <pre class=""mono help-code"">Syvanex.Autologon.Server.exe backup --out D:\backup\autologon.skybak</pre>
            <p>
                Run it from an elevated prompt in the install directory. The server can stay running. It asks for a
                passphrase (12+ characters), or reads one from <code>--passphrase-file</code> for scheduled jobs. Take a fresh
                backup after materia");
            WriteLiteral(@"l changes: new kiosk credentials, an AD domain, an SSO provider or a licence.
            </p>
            <div class=""callout callout-warn"">
                The backup file holds your CA private key and every stored password, protected only by the passphrase.
                Keep it <strong>off the server</strong>, and keep the passphrase somewhere else (a password manager or vault).
            </div>
            <h3>Restoring onto a new server</h3>
            <ol class=""help-steps"">
                <li>Install Autologon Manager on the new server as normal, then stop the
                    <code>SyvanexAutologonServer</code> service.</li>
                <li>Restore: <code>Syvanex.Autologon.Server.exe restore --in D:\backup\autologon.skybak</code>. It shows
                    where and when the backup was taken and asks you to confirm. The new server's own state is saved to a
                    <code>pre-restore-…</code> folder first.</li>
                <li>Point the server name your ki");
            WriteLiteral(@"osks connect to (the address in their enrolment file) at the new
                    server, in DNS.</li>
                <li>Start the service. Kiosks reconnect on their next check-in, with <strong>no re-enrolment</strong>. They
                    trust the same certificate authority, which came back with the backup.</li>
                <li>Keep the old server switched off for good, or uninstall it with <code>PURGE_ON_REMOVE=1</code>.</li>
            </ol>
            <p class=""muted"">Without a portable backup, a lost server means re-enrolling every kiosk. A backup taken
                part-way through a CA rotation carries <em>both</em> CAs, and the restored server resumes in the same step.</p>
        </section>

        <!-- ══════════════════════════════ LICENSING ══════════════════════════════ -->
        <section id=""licensing"" class=""help-sec"">
            <h2>Licensing</h2>
            <p>Autologon Manager licenses by <strong>agent count</strong>. The <strong>License</strong> page sh");
            WriteLiteral(@"ows your tier and seat usage; a banner appears fleet-wide when you're near or over capacity.</p>
            <div class=""callout callout-info"">
                <strong>License activation</strong><br />
                License activation and periodic verification contact <code>license-server.example</code>.
                The licence must be activated once (see below); after that entitlements keep working if the licence server is unreachable.
            </div>
            <dl class=""help-defs"">
                <dt>Free</dt>
                <dd>The unlicensed default: <strong>5 seats</strong>, no expiry. A licence that has not been activated yet is also Free.</dd>
                <dt>Pro</dt>
                <dd>Your purchased seat count, with a 10% overage allowance.</dd>
                <dt>Grace</dt>
                <dd>If a license expires, a <strong>30-day grace</strong> at full capacity, then it falls back to Free (5 seats).</dd>
            </dl>
            <p>
                Seats a");
            WriteLiteral(@"re assigned to the <strong>oldest-enrolled</strong> agents first. Auto-logon is gated by the
                license both in the agent and in the credential provider, with a <strong>30-day offline fail-safe</strong>
                so a temporary loss of contact with the server doesn't strand a machine. Machines already signed in are
                never kicked by a licensing change.
            </p>
            <h3>Checking in with the licence server</h3>
            <p>
                When you install a licence key the server activates it once — that binds the licence to this install's
                <strong>Site ID</strong> (generated here; you never supply it when purchasing). After that it checks in
                <strong>once a week</strong> to pick up a renewal, a seat change, or a revocation.
            </p>
            <div class=""callout callout-warn"">
                <strong>The licence takes effect only after the first successful activation.</strong> Until this server
           ");
            WriteLiteral(@"     has reached the licence server once, it runs as <strong>Free edition</strong> and the License page and
                dashboard show <strong>Activation required</strong>. The server retries automatically (every few minutes,
                backing off to hourly), and <strong>Sync now</strong> on the License page tries immediately. If it keeps
                failing, allow outbound HTTPS from this server to the licence server named above.
            </div>
            <div class=""callout callout-info"">
                <strong>Once activated, being unable to reach the licence server does not expire anything.</strong> There is no
                countdown and no degrade while it is unreachable — the expiry date on your licence is the only thing
                that moves you off Pro, and only then does the 30-day grace start. A server that is offline for months
                keeps honouring the authorization it already holds.
            </div>
            <h3>Renewals and seat changes</h3>");
            WriteLiteral("\r\n            <p>\r\n                When your subscription is renewed or your seat count changes, <strong>there is nothing to re-upload</strong>.\r\n                The change is applied where the licence is issued and this install picks it up on its next check-in: a\r\n                new expiry date, more (or fewer) seats, or a licence that has been reinstated. If you\'re in the grace\r\n                period when a renewal lands, you go straight back to Pro.\r\n            </p>\r\n            <p>\r\n                Don\'t want to wait for the weekly check-in? Press <strong>Sync now</strong> on the\r\n                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "112855baab7d17724f6108c67fe979e5d9d64c357183020b6e12c962e4ec7729128205", async() => {
                WriteLiteral("License");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
#nullable restore
#line (891,25)-(891,43) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@" page — it reports exactly what changed (seats, expiry, tier)
                or tells you nothing did.
            </p>
            <div class=""callout callout-warn"">
                Lowering a seat count takes effect on the next check-in, and seats are held by the
                <strong>oldest-enrolled</strong> agents — so the most recently enrolled machines are the ones that lose
                auto-logon. Machines already signed in are not kicked; the change applies at their next logon.
            </div>
            ");
#nullable restore
#line (898,13)-(898,130) "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
       Write(Shot("license.png", "The License page on a server with no license installed: the Free edition, seat usage (5 of 5), the license check status, and the install / renew form below."));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </section>

        <!-- ══════════════════════════════ ARCHITECTURE ══════════════════════════════ -->
        <section id=""architecture"" class=""help-sec"">
            <h2>How it works</h2>
            <p>A little of the internals, for when you need to reason about behaviour.</p>
            <h3>The poll loop &amp; convergence</h3>
            <p>
                The agent polls the server over mTLS on its poll interval. The response carries the current config
                version; if the agent is behind, it pulls the new configuration and applies it. Everything is
                <strong>declarative and convergent</strong> — there's no imperative push that can half-apply. ""Config
                version is the truth"": an agent showing a stale version simply hasn't converged yet.
            </p>
            <h3>Credential storage</h3>
            <p>
                Passwords are encrypted with Windows DPAPI — on the server (machine-scope, same as the CA key) and in
            ");
            WriteLiteral(@"    the agent's local cache. The ciphertext is machine-bound: copying it to another host yields something
                undecryptable.
            </p>
            <h3>Database</h3>
            <p>
                Autologon Manager stores its fleet data in PostgreSQL. A fresh install run from the setup wizard
                (<code>Syvanex-Autologon-Setup.msi</code>) ships and provisions its own PostgreSQL
                automatically — there's nothing to install or configure by hand. The server authenticates to it
                with Windows integrated authentication (SSPI): only the server's own service account can sign in
                as the database role, and that role has <strong>no password</strong> to protect or leak.
            </p>
            <p>
                Prefer to point at your own PostgreSQL instead? The installer supports bring-your-own: skip the
                bundled database at install time and configure a connection string (with a credential, locked down
   ");
            WriteLiteral(@"             like any other secret on the server) in the installed configuration.
            </p>
            <h3>Auto-unlock, without a password</h3>
            <p>
                Windows deliberately rejects a programmatic credential-provider <em>unlock</em>. So Autologon Manager's
                provider does auto-<em>logon</em> only, and the agent performs true in-place <strong>auto-unlock</strong>
                by disconnecting the locked console session — Windows reconnects it unlocked, session intact, no
                re-auth.
            </p>
            <h3>RDP coexistence</h3>
            <p>
                The provider offers its logon tile <strong>only when it should auto-logon</strong> — i.e. when the
                configured user has no session. If that user is already on RDP (or their console session was
                disconnected by an incoming RDP connection), the provider offers <em>no tile at all</em>, so your
                remote session holds instead of being yank");
            WriteLiteral(@"ed back to the console.
            </p>
            <ul>
                <li><strong>Disconnect</strong> (close the RDP window): the console stays idle, so you can reconnect to the same session.</li>
                <li><strong>Sign out</strong>: the console signs the kiosk account back in within about 30 seconds.</li>
                <li><strong>A different account, Windows Server</strong>: you get your own session; the kiosk stays on the console.</li>
            </ul>
            <div class=""callout callout-info"">
                <strong>Windows 10/11 note.</strong> Client Windows allows only one <em>active</em> session on the machine,
                so any RDP connection - as the kiosk account or a different one - takes the kiosk off the console (Windows
                warns you first). If you connected as a <em>different</em> account, the kiosk's session is left disconnected
                and does not come back by itself: before you sign out, open Task Manager → Users, right-click the kio");
            WriteLiteral(@"sk
                account and choose <strong>Sign off</strong>, then sign out. The kiosk is signed back in within about
                30 seconds. The same applies to <em>Switch user</em> at the physical console.
            </div>
        </section>

        <!-- ══════════════════════════════ TROUBLESHOOTING ══════════════════════════════ -->
        <section id=""troubleshooting"" class=""help-sec"">
            <h2>Troubleshooting</h2>
            <dl class=""help-defs"">
                <dt>An agent isn't showing up after install</dt>
                <dd>Confirm the enrollment XML was delivered (next to the MSI, or in <code>C:\ProgramData\Syvanex\AutologonManager\</code>) and the token is still active (not expired/revoked/exhausted). If the token required approval, look under <em>Pending approval</em> on the Dashboard/Fleet and allow-list it. Check the machine can reach the server's agent port.</dd>
                <dt>An agent shows ""pending push"" and won't converge</dt>
                <dd>It");
            WriteLiteral(@" hasn't polled since the last change. Confirm the agent service is running and reaching the server (its last-seen time on Fleet should be recent). Enable <a href=""#diagnostics"">diagnostics</a> to see why.</dd>
                <dt>An agent shows ""auto-logon failing""</dt>
                <dd>Windows rejected the stored credential, e.g. wrong password, account locked, disabled or expired. Most
                    often the password was changed outside Autologon Manager. The kiosk sits at the Windows logon screen and,
                    to avoid locking the account, <strong>doesn't retry</strong> until it receives a different credential. Use
                    <em>Reset password</em> on the agent (sets a new one in AD and on the kiosk), or enter the correct password
                    on its Config page. The kiosk signs in at its next logon screen, usually within a minute or two. Settings →
                    Server Log (category <em>Auto-logon</em>) records when it started and stopped failing.</dd>
 ");
            WriteLiteral(@"               <dt>Auto-logon isn't happening</dt>
                <dd>Check, in order: Auto-logon is enabled in the effective policy; a <a href=""#scheduling"">schedule</a> isn't currently ""closed"" (which suppresses logon); the machine holds a valid <a href=""#licensing"">license seat</a>; and a legal notice / Ctrl-Alt-Del prompt isn't blocking it (enable <em>Handle legal notice</em> / <em>Handle Ctrl-Alt-Del</em>; a machine that requires Ctrl-Alt-Del is marked <em>needs Ctrl+Alt+Del</em> in the Fleet list, and Windows Server always does unless its policy says otherwise).</dd>
                <dt>The console screen flickers or an RDP session gets bounced</dt>
                <dd>This class of issue is handled by the RDP-coexistence and auto-unlock rules (see <a href=""#architecture"">How it works</a>). Auto-unlock only acts on a logged-in <em>console</em> session; enable it deliberately rather than relying on auto-logon.</dd>
                <dt>AD password reset fails</dt>
                <dd>
             ");
            WriteLiteral(@"       Verify the domain is configured on <a href=""#settings"">Settings → AD domains</a> with a service
                    account that has <em>Reset password</em> (and ideally <em>Unlock account</em>) delegation, and
                    that the server can reach the DC over LDAPS (636). Use the <strong>Test</strong> button.
                    <br /><br />
                    The exact minimum delegation, empirically verified against a real domain controller (nothing
                    more is needed, and nothing less works): the <strong>Reset Password</strong> extended right,
                    plus <strong>write access to the <span class=""mono"">lockoutTime</span> attribute</strong> — both
                    scoped to the OU(s) containing the accounts this service account resets. No group membership
                    (not even a delegated admin group) and no read access to <span class=""mono"">lockoutTime</span>
                    are required. Looking up the account by username needs no delega");
            WriteLiteral(@"tion at all — it works under
                    any domain account's default read access. Grant it with:
                    <pre class=""mono"" style=""white-space:pre-wrap;margin:8px 0 0;padding:8px;background:var(--panel-2,#0002);border-radius:6px"">dsacls ""OU=Kiosks,DC=corp,DC=example"" /I:S /G ""CORP\svc-account:CA;Reset Password""
dsacls ""OU=Kiosks,DC=corp,DC=example"" /I:S /G ""CORP\svc-account:WP;lockoutTime""</pre>
                    (substitute your OU and service account; <span class=""mono"">/I:S</span> makes the grant apply
                    to the user objects inside the OU, not the OU itself). This is the same delegation AD's own
                    <strong>Delegation of Control Wizard</strong> produces for ""Reset user passwords and force
                    password change at next logon"", minus the paired <em>Change Password</em> right it also grants
                    — this product never uses that right, only <em>Reset Password</em>.
                </dd>
                <dt>A certificate");
            WriteLiteral(@" is about to expire</dt>
                <dd>Agents now renew their own client certificate automatically about 60 days before it expires. If one has not (an agent from before CA rotation, or one that has been offline), re-enroll it from its page in Fleet (see <a href=""#pki"">certificates</a>) for a fresh 2-year cert. The Dashboard flags certs under 30 days.</dd>
                <dt>An agent stopped polling after a CA rotation</dt>
                <dd>It was still on the old CA when that was retired (it was offline for the whole window, or was forced past). It cannot connect; re-enroll it (a new enrollment package, or push it again from Deploy). Its stored kiosk credential keeps working meanwhile.</dd>
            </dl>
        </section>

        <!-- ══════════════════════════════ FAQ ══════════════════════════════ -->
        <section id=""faq"" class=""help-sec"">
            <h2>FAQ</h2>
            <dl class=""help-defs"">
                <dt>Does Autologon Manager store passwords in plaintext?</dt>");
            WriteLiteral(@"
                <dd>No. They're encrypted with DPAPI on both the server and the agent, and never displayed except through the explicit, Admin-only, audited Reveal action.</dd>
                <dt>Can several machines share one auto-logon account?</dt>
                <dd>You <em>can</em> configure it, but it's <strong>unsupported</strong>: one compromise exposes every machine, audit can't attribute activity to a person, and rotating that credential bounces the whole set at once. The supported model is a distinct, scoped account per machine (or per small, deliberate group).</dd>
                <dt>Will it interfere with an administrator using RDP?</dt>
                <dd>No — it stands down for RDP by design (see <a href=""#architecture"">How it works</a>). It keeps the kiosk account at the <em>physical console</em> only. On Windows 10/11, if you connect as a different account, sign the kiosk's disconnected session off before you sign out so the kiosk comes back (see RDP coexistence).</dd>
              ");
            WriteLiteral(@"  <dt>What happens if the server is unreachable?</dt>
                <dd>Agents keep working from their cached config, and there's a 30-day offline fail-safe on the license gate so machines aren't stranded by a brief outage.</dd>
                <dt>What's the difference between Revoke and Forget for an agent?</dt>
                <dd><em>Revoke</em> removes it from the allow-list but keeps the row for audit. <em>Forget</em> (Danger zone) hard-deletes the agent and its data, keeping only the credential audit trail.</dd>
                <dt>Do policy changes apply instantly?</dt>
                <dd>They apply on the agent's next poll (its poll interval). The config version tells you whether an agent has converged.</dd>
            </dl>
            <div class=""callout callout-info"">
                Still stuck? Note the agent's hostname and the config version shown on its details page, enable
                <a href=""#diagnostics"">diagnostics</a> to capture what's happening on the machine, and conta");
            WriteLiteral(@"ct your
                Autologon Manager administrator or support with those details.
            </div>
        </section>

        <p class=""help-foot muted"">Syvanex Autologon Manager Admin Console · built-in help</p>
    </article>
</div>

<!-- Full-size screenshot viewer (lightbox). One per page; populated on demand. -->
<div class=""shot-lightbox"" id=""shotLightbox"" role=""dialog"" aria-modal=""true"" aria-label=""Screenshot, full size"" hidden>
    <button type=""button"" class=""shot-lightbox-close"" aria-label=""Close"">&times;</button>
    <img");
            BeginWriteAttribute("src", " src=\"", 130950, "\"", 130956, 0);
            EndWriteAttribute();
            BeginWriteAttribute("alt", " alt=\"", 130957, "\"", 130963, 0);
            EndWriteAttribute();
            WriteLiteral(" />\r\n    <p class=\"shot-lightbox-cap\" aria-hidden=\"true\"></p>\r\n</div>\r\n\r\n<script");
            BeginWriteAttribute("nonce", " nonce=\"", 131044, "\"", 131087, 1);
#nullable restore
#line 954 "C:\Sandbox\Repos\SyvanexAutologonManager\Server\Server\Pages\Help\Index.cshtml"
WriteAttributeValue("", 131052, SecurityHeaders.CspNonce(this.ViewContext.HttpContext), 131052, 35, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
(function () {
    // Reveal each screenshot once it loads (replaces the former inline onload handler).
    Array.prototype.slice.call(document.querySelectorAll('.shot img')).forEach(function (img) {
        if (img.complete && img.naturalWidth > 0) { img.closest('.shot').classList.add('has-img'); }
        else { img.addEventListener('load', function () { img.closest('.shot').classList.add('has-img'); }); }
    });

    // ── Screenshot lightbox — open any revealed shot full-size ──
    // The shots render inside the ~776px help column, so a dense table or form reads small. Clicking
    // the image (or its zoom button) opens it at full resolution over a dark backdrop; close by
    // clicking outside, the × button, or Esc. Only figures whose image actually loaded (.has-img) are
    // interactive — a dashed placeholder isn't clickable.
    (function () {
        var lb = document.getElementById('shotLightbox');
        if (!lb) return;
        var lbImg = lb.querySelector('img');
        ");
            WriteLiteral(@"var lbCap = lb.querySelector('.shot-lightbox-cap');
        var lastFocus = null;

        function openLb(src, caption) {
            lastFocus = document.activeElement;
            lbImg.setAttribute('src', src);
            lbCap.textContent = caption || '';
            lb.hidden = false;
            // Force a reflow so the opacity transition runs, then add the class synchronously.
            // (requestAnimationFrame is throttled in background tabs, which could leave the overlay
            // shown-but-transparent; a forced reflow doesn't depend on the tab being visible.)
            void lb.offsetWidth;
            lb.classList.add('open');
            document.body.style.overflow = 'hidden';
            lb.querySelector('.shot-lightbox-close').focus();
        }
        function closeLb() {
            lb.classList.remove('open');
            lb.hidden = true;
            lbImg.setAttribute('src', '');
            document.body.style.overflow = '';
            if (lastFocus && la");
            WriteLiteral(@"stFocus.focus) lastFocus.focus();
        }

        Array.prototype.slice.call(document.querySelectorAll('figure.shot')).forEach(function (fig) {
            var img = fig.querySelector('img.shot-img');
            var btn = fig.querySelector('.shot-zoom');
            var capEl = fig.querySelector('figcaption');
            function trigger() {
                if (!fig.classList.contains('has-img') || !img) return;
                openLb(img.currentSrc || img.src, capEl ? capEl.textContent.trim() : '');
            }
            if (btn) btn.addEventListener('click', trigger);
            if (img) img.addEventListener('click', trigger);
        });

        lb.addEventListener('click', function (e) {
            if (e.target === lb || e.target.classList.contains('shot-lightbox-close')) closeLb();
        });
        document.addEventListener('keydown', function (e) {
            if (e.key === 'Escape' && !lb.hidden) closeLb();
        });
    })();
    // ── In-page search: filter TOC ");
            WriteLiteral(@"links + hide non-matching sections ──
    var search = document.getElementById('helpSearch');
    var noResults = document.getElementById('helpNoResults');
    var sections = Array.prototype.slice.call(document.querySelectorAll('.help-sec'));
    var tocLinks = Array.prototype.slice.call(document.querySelectorAll('.help-toc nav a'));

    function applyFilter(q) {
        q = (q || '').trim().toLowerCase();
        var anyVisible = false;
        sections.forEach(function (sec) {
            var match = q === '' || sec.textContent.toLowerCase().indexOf(q) !== -1;
            sec.hidden = !match;
            if (match) anyVisible = true;
        });
        tocLinks.forEach(function (a) {
            var id = a.getAttribute('href').slice(1);
            var sec = document.getElementById(id);
            a.style.display = (q === '' || (sec && !sec.hidden)) ? '' : 'none';
        });
        if (noResults) noResults.hidden = anyVisible;
    }
    if (search) search.addEventListener('input', ");
            WriteLiteral(@"function () { applyFilter(search.value); });

    // ── Scrollspy: highlight the TOC entry for the section in view ──
    var byId = {};
    tocLinks.forEach(function (a) { byId[a.getAttribute('href').slice(1)] = a; });
    function setActive(a) {
        if (!a) return;
        tocLinks.forEach(function (x) { x.classList.remove('active'); });
        a.classList.add('active');
    }
    // Same ""near the top of the viewport"" band the observer below watches, computed synchronously
    // instead of waiting on IntersectionObserver's own (in practice, unreliably-timed) first
    // notification — so opening /Help shows where you are immediately rather than only after the
    // first scroll.
    function highlightForScrollPosition() {
        var bandTop = 80, bandBottom = window.innerHeight * 0.3;
        for (var i = 0; i < sections.length; i++) {
            var r = sections[i].getBoundingClientRect();
            if (r.bottom >= bandTop && r.top <= bandBottom) { setActive(byId[sections[i].");
            WriteLiteral(@"id]); return; }
        }
    }
    if ('IntersectionObserver' in window) {
        var spy = new IntersectionObserver(function (entries) {
            entries.forEach(function (e) {
                if (e.isIntersecting) setActive(byId[e.target.id]);
            });
        }, { rootMargin: '-80px 0px -70% 0px' });
        sections.forEach(function (s) { spy.observe(s); });
    }
    // Landing straight on a #anchor (the topbar's context-aware Help button does this) — the
    // browser's own jump-to-fragment scroll happens AFTER this script runs, so checking scroll
    // position right now would see the pre-jump position and highlight ""overview"" instead of the
    // actual target. Trust location.hash directly when it names a real section; only fall back to
    // the scroll-position check (immediately, and again once the browser's own fragment-scroll has
    // had a chance to run) when there's no hash to go on.
    var hashTarget = location.hash && byId[location.hash.slice(1)];
    if (h");
            WriteLiteral(@"ashTarget) {
        setActive(hashTarget);
    } else {
        highlightForScrollPosition();
    }
    window.addEventListener('load', function () {
        if (hashTarget) setActive(hashTarget); else highlightForScrollPosition();
    });

    // ── Smooth scroll for TOC clicks ──
    tocLinks.forEach(function (a) {
        a.addEventListener('click', function (ev) {
            var id = a.getAttribute('href').slice(1);
            var target = document.getElementById(id);
            if (target) {
                ev.preventDefault();
                setActive(a); // instant feedback — don't wait for the smooth-scroll to settle
                target.scrollIntoView({ behavior: 'smooth', block: 'start' });
                history.replaceState(null, '', '#' + id);
            }
        });
    });
})();
</script>
");
        }
        #pragma warning restore 1998
        private static global::Microsoft.AspNetCore.Html.IHtmlContent Shot(string file, string caption)
        {
            return new global::Microsoft.AspNetCore.Html.HtmlString($"<figure class='shot'>\r\n  <button type='button' class='shot-zoom' aria-label='View screenshot full size' title='View full size'>\r\n    <svg viewBox='0 0 24 24' width='16' height='16' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><circle cx='11' cy='11' r='7'></circle><line x1='16.5' y1='16.5' x2='21' y2='21'></line><line x1='11' y1='8' x2='11' y2='14'></line><line x1='8' y1='11' x2='14' y2='11'></line></svg>\r\n  </button>\r\n  <img src='/img/help/{file}' alt='' class='shot-img' />\r\n  <div class='shot-ph'>\r\n    <span class='shot-ph-ic' aria-hidden='true'>&#128247;</span>\r\n    <span class='shot-ph-t'>Screenshot placeholder</span>\r\n    <code>wwwroot/img/help/{file}</code>\r\n  </div>\r\n  <figcaption>{caption}</figcaption>\r\n</figure>");
        }
        #line hidden
        #pragma warning disable 0649
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        #pragma warning restore 0649
        #line hidden
        #pragma warning disable 0649
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        #pragma warning restore 0649
        #line hidden
        #pragma warning disable 0649
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        #pragma warning restore 0649
        #line hidden
        #pragma warning disable 0649
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        #pragma warning restore 0649
        #line hidden
        #pragma warning disable 0649
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; }
        #pragma warning restore 0649
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
