/*
 * Keeps the server list from a JSON file, plus Servers, which pairs each stored entry with its
 * form parsed by ServerParser. Every edit goes through Update. Update compares SelectedId and the
 * stored entries one by one, and only on a difference replaces List, reparses Servers, saves the
 * file and raises Changed. Reorder provides moving by index and ordering by an id list.
 */
using Calmevel.Core.Config;

namespace Calmevel.Core;

/// Список серверов и выбранный на диске.
public sealed class ServerStore
{
    private readonly JsonFile<ServerList> _file;

    public ServerList List { get; private set; }
    public IReadOnlyList<Server> Servers { get; private set; }

    public event Action? Changed;

    public ServerStore(string path)
    {
        _file = new JsonFile<ServerList>(path);
        List = _file.Load();
        Servers = Parse(List);
    }

    /// <summary>
    /// SelectedId is used only if that entry parses. Otherwise the first parseable server is
    /// returned, or null when none parse.
    /// </summary>
    public Server? Selected =>
        Servers.FirstOrDefault(s => s.Id == List.SelectedId && s.Parsed is not null)
        ?? Servers.FirstOrDefault(s => s.Parsed is not null);

    /// Сколько серверов добавили нового (дубликаты не добавляются) и отклонённые строки.
    public (int Added, List<string> Invalid) Add(string text)
    {
        // Duplicates are detected by exact Url match against the growing list, so repeats within
        // the same text are skipped too. Selection moves to the first parsed server, new or
        // existing. For example, text with a stored link A and a new link B gives added 1 and
        // selects A. If nothing parsed, the selection is kept.
        var (parsed, invalid) = ServerParser.ParseServers(text);
        var added = 0;
        // The lambda runs synchronously inside Update, so added is final by the time it is
        // returned.
        Update(list =>
        {
            var servers = list.Servers.ToList();
            string? first = null;
            foreach (var server in parsed)
            {
                var existing = servers.FirstOrDefault(s => s.Url == server.Link);
                if (existing is not null) { first ??= existing.Id; continue; }
                var stored = new StoredServer { Id = NewId(), Url = server.Link, Name = server.Name };
                servers.Add(stored);
                first ??= stored.Id;
                added++;
            }
            return list with { Servers = servers, SelectedId = first ?? list.SelectedId };
        });
        return (added, invalid);
    }

    public void Select(string id) =>
        Update(list => list with { SelectedId = id });

    public void Rename(string id, string name)
    {
        name = name.Trim();
        // Names that are empty or whitespace only are ignored.
        if (name.Length == 0) return;
        Update(list => list with { Servers = [.. list.Servers.Select(s => s.Id == id ? s with { Name = name } : s)] });
    }

    /// Имя сервера остаётся прежним.
    public void UpdateLink(string id, string url) =>
        Update(list => list with { Servers = [.. list.Servers.Select(s =>
            s.Id == id
                ? s with { Url = url, ExitCountry = null } // другой сервер, страна теперь другая
                : s)] });

    public void Remove(string id) =>
        Update(list => list with
        {
            Servers = [.. list.Servers.Where(s => s.Id != id)],
            SelectedId = list.SelectedId == id ? null : list.SelectedId
        });

    public void Move(int from, int to) => Update(list => list with { Servers = Reorder.Move(list.Servers, from, to) });

    /// Новый порядок целиком по id.
    public void SetOrder(IEnumerable<string> ids) =>
        Update(list => list with { Servers = Reorder.ByIds(list.Servers, ids, s => s.Id) });

    /// Страна выхода запоминается, только если сервер с тем же id и ссылкой ещё на месте.
    public void SetExitCountry(string country, string id, string url) =>
        Update(list => list with
        {
            Servers = [.. list.Servers.Select(s => s.Id == id && s.Url == url ? s with { ExitCountry = country } : s)]
        });

    private void Update(Func<ServerList, ServerList> change)
    {
        var updated = change(List);
        if (ServerListEquals(updated, List)) return; // без изменений нет ни сохранения, ни события
        List = updated;
        Servers = Parse(updated);
        _file.Save(updated);
        Changed?.Invoke();
    }

    private static bool ServerListEquals(ServerList a, ServerList b) =>
        a.SelectedId == b.SelectedId && a.Servers.SequenceEqual(b.Servers);

    private static IReadOnlyList<Server> Parse(ServerList list) =>
        [.. list.Servers.Select(s => new Server(s, ServerParser.ParseServer(s.Url).Server))];

    /// Id: время в base36 и шесть случайных символов.
    public static string NewId()
    {
        // The id is a base36 millisecond timestamp followed by six characters from Random.Shared.
        var time = Base36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return time + new string([.. Enumerable.Range(0, 6).Select(_ => Alphabet[Random.Shared.Next(Alphabet.Length)])]);
    }

    private const string Alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";

    private static string Base36(long value)
    {
        // Zero needs this special case because the loop below would produce no digits.
        if (value == 0) return "0";
        var digits = new Stack<char>();
        // Digits are pushed least significant first, and the stack enumerates in reverse. For
        // example, 71 pushes 'z' (71 % 36 = 35), then '1', giving "1z".
        for (; value > 0; value /= 36) digits.Push(Alphabet[(int)(value % 36)]);
        return new string([.. digits]);
    }
}

public static class Reorder
{
    /// Новый порядок по id. Id, которого нет в списке, просто выпадает; то, что не попало
    /// в порядок, встаёт в конец.
    public static List<T> ByIds<T>(IReadOnlyList<T> items, IEnumerable<string> ids, Func<T, string> idOf)
    {
        var order = ids.ToList();
        return [.. items.OrderBy(i =>
        {
            // OrderBy is stable, so items missing from ids keep their relative order at the end.
            // If an id is repeated in ids, its first position counts.
            var position = order.IndexOf(idOf(i));
            return position < 0 ? int.MaxValue : position;
        })];
    }

    public static List<T> Move<T>(IReadOnlyList<T> items, int from, int to)
    {
        var list = items.ToList();
        // Out-of-range or equal indices return an unchanged copy, which Update then treats as no
        // change.
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return list;
        var item = list[from];
        list.RemoveAt(from);
        // The insert happens after the removal, so to is the final position. For example, [a,b,c]
        // with Move(0,2) gives [b,c,a].
        list.Insert(to, item);
        return list;
    }
}
