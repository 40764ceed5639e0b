/*
 * Keeps the routing settings from a JSON file in memory and applies every edit as a function that
 * turns the old immutable settings into a new copy. Update then compares the serialized old and
 * new values. Only when they differ does it replace Settings, write the file and raise Changed, so
 * an edit that changes nothing neither writes nor notifies. Rules are matched by Id.
 */
using Calmevel.Core.Config;

namespace Calmevel.Core;

/// Настройки маршрутизации на диске.
public sealed class RoutingStore
{
    private readonly JsonFile<RoutingSettings> _file;

    public RoutingSettings Settings { get; private set; }
    public event Action? Changed;

    public RoutingStore(string path)
    {
        _file = new JsonFile<RoutingSettings>(path);
        Settings = _file.Load();
    }

    public IReadOnlyList<RoutingRule> Rules => Settings.Rules;

    public void SetKillSwitch(bool on) => Update(s => s with { KillSwitch = on });

    public void SetRestTarget(RuleTarget target) =>
        Update(s => s with { RestTarget = target is RuleTarget.Server { Id: null } ? null : target });

    public void Save(RoutingRule rule) => Update(s =>
    {
        var list = s.Rules.ToList();
        var index = list.FindIndex(r => r.Id == rule.Id);
        // This is an upsert: a rule with an existing Id keeps its position, and a new Id is
        // appended.
        if (index >= 0) list[index] = rule; else list.Add(rule);
        return s with { Rules = list };
    });

    public void SetEnabled(string id, bool enabled) => Update(s => s with
    {
        Rules = [.. s.Rules.Select(r => r.Id == id ? r with { Enabled = enabled } : r)]
    });

    public void Remove(string id) => Update(s => s with { Rules = [.. s.Rules.Where(r => r.Id != id)] });

    public void Move(int from, int to) => Update(s => s with { Rules = Reorder.Move(s.Rules, from, to) });

    public void SetOrder(IEnumerable<string> ids) =>
        Update(s => s with { Rules = Reorder.ByIds(s.Rules, ids, r => r.Id) });

    private void Update(Func<RoutingSettings, RoutingSettings> change)
    {
        var updated = change(Settings);
        // The settings are compared as JSON text because record equality compares list members by
        // reference. A Move with equal indices or SetEnabled on an unknown id therefore saves
        // nothing.
        if (System.Text.Json.JsonSerializer.Serialize(updated, Json.Options)
            == System.Text.Json.JsonSerializer.Serialize(Settings, Json.Options)) return;
        Settings = updated;
        _file.Save(updated);
        Changed?.Invoke();
    }
}
