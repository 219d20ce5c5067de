/*
 * Holds access profiles and per-repository access settings as two mutable lists.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record AccessProfileStore(List<AccessProfile> Profiles,
    List<RepositoryAccessSetting> RepositorySettings);
