// Credential.Type is the shared protocol's enum, the one AgentConfigService copies into
// CredentialPayload.Type; the server names it CredentialType throughout.
global using CredentialType = Syvanex.Autologon.Shared.Protocol.CredentialType;
