/*
 * Two positional records hold the settings for a major upgrade and its rollback.
 */
namespace Syvanex.Autologon.PgProvision;

public record MajorUpgradeOptions(
    string OldPgBin, 
    string NewPgBin, 
    string DataDir, 
    string Role, 
    string ServiceName, 
    string BackupDir = "", 
    string AdminFile = "",
    string Db = "autologon");

/// <summary>
/// Only the data directory and service name are required; the other parameters have defaults.
/// </summary>
public record MajorRollbackOptions(
    string DataDir, 
    string ServiceName, 
    string BackupDir = "",
    string OldPgBin = "");
