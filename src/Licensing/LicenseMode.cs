/*
 * Enumerates license states: None, Pending, Trial, Active, PastDue, Limited and Locked.
 */
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Session;

namespace TranscodeDoctor.Licensing;

public enum LicenseMode { None, Pending, Trial, Active, PastDue, Limited, Locked }
