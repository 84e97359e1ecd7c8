// Stand-in for the outside e-invoicing platform: its in-memory state (companies, tokens, pushed master data,
// counter documents and the postings reported back), guarded by one lock.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace EInvoicingPlatform;

public sealed class PlatformCompany
{
    public string Id { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string? Tin { get; set; }
    public string Email { get; set; } = string.Empty;
    public string ActivationCode { get; set; } = string.Empty;
}

public sealed record CounterDocument(long Seq, string Id, JsonObject Body)
{
    public JsonObject? Posting { get; set; }
}

public sealed class PlatformStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, PlatformCompany> _companies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Company, string Kind), Dictionary<string, JsonObject>> _records = new();
    private readonly Dictionary<string, List<CounterDocument>> _documents = new(StringComparer.OrdinalIgnoreCase);
    private long _seq;

    public void AddCompany(PlatformCompany company)
    {
        lock (_lock) _companies[company.Id] = company;
    }

    /// <summary>A fresh bearer token for the company holding this activation code, or null.</summary>
    public string? Login(string activationCode)
    {
        lock (_lock)
        {
            var company = _companies.Values.FirstOrDefault(c => c.ActivationCode.Length > 0 && c.ActivationCode == activationCode);
            if (company is null) return null;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = company.Id;
            return token;
        }
    }

    public PlatformCompany? CompanyForToken(string token)
    {
        lock (_lock) return _tokens.TryGetValue(token, out var id) ? _companies.GetValueOrDefault(id) : null;
    }

    public int RevokeTokens(string companyId)
    {
        lock (_lock)
        {
            var gone = _tokens.Where(t => string.Equals(t.Value, companyId, StringComparison.OrdinalIgnoreCase)).Select(t => t.Key).ToList();
            gone.ForEach(t => _tokens.Remove(t));
            return gone.Count;
        }
    }

    public int Upsert(string companyId, string kind, string keyField, IReadOnlyList<JsonObject> items)
    {
        lock (_lock)
        {
            if (!_records.TryGetValue((companyId, kind), out var set))
                _records[(companyId, kind)] = set = new(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items) set[item[keyField]!.GetValue<string>()] = item;
            return items.Count;
        }
    }

    public long? AddDocument(string companyId, string id, JsonObject body)
    {
        lock (_lock)
        {
            if (!_companies.ContainsKey(companyId)) return null;
            if (!_documents.TryGetValue(companyId, out var docs)) _documents[companyId] = docs = [];
            if (docs.Any(d => d.Id == id)) return null;
            docs.Add(new CounterDocument(++_seq, id, (JsonObject)body.DeepClone()));
            return _seq;
        }
    }

    public (IReadOnlyList<CounterDocument> Docs, bool More) Page(string companyId, long after, int limit)
    {
        lock (_lock)
        {
            var rest = _documents.GetValueOrDefault(companyId, []).Where(d => d.Seq > after).OrderBy(d => d.Seq).ToList();
            return (rest.Take(limit).ToList(), rest.Count > limit);
        }
    }

    public bool RecordPosting(string companyId, string id, JsonObject posting)
    {
        lock (_lock)
        {
            var doc = _documents.GetValueOrDefault(companyId, []).FirstOrDefault(d => d.Id == id);
            if (doc is null) return false;
            posting["reported_at"] = DateTimeOffset.UtcNow;
            doc.Posting = posting;
            return true;
        }
    }

    /// <summary>
    /// Net takings per provider and currency for the documents fiscalised on a (server-local) day; credit notes
    /// count negative.
    /// </summary>
    public IReadOnlyList<(string Provider, string Currency, decimal Net, int Documents)> Totals(string companyId, DateOnly day)
    {
        lock (_lock)
        {
            var sums = new Dictionary<(string, string), (decimal Net, HashSet<string> Docs)>();
            foreach (var doc in _documents.GetValueOrDefault(companyId, []))
            {
                var at = doc.Body["fiscalised_at"]!.GetValue<DateTimeOffset>();
                if (DateOnly.FromDateTime(at.ToLocalTime().DateTime) != day) continue;
                var sign = string.Equals(doc.Body["type"]?.GetValue<string>(), "CreditNote", StringComparison.OrdinalIgnoreCase) ? -1m : 1m;
                var currency = doc.Body["currency"]?.GetValue<string>() ?? string.Empty;
                foreach (var payment in doc.Body["payments"]?.AsArray() ?? [])
                {
                    var key = (payment!["provider"]!.GetValue<string>(), currency);
                    var (net, docs) = sums.TryGetValue(key, out var found) ? found : (0m, new HashSet<string>());
                    docs.Add(doc.Id);
                    sums[key] = (net + sign * payment["amount"]!.GetValue<decimal>(), docs);
                }
            }

            return sums.OrderBy(s => s.Key.Item1).ThenBy(s => s.Key.Item2)
                .Select(s => (s.Key.Item1, s.Key.Item2, s.Value.Net, s.Value.Docs.Count)).ToList();
        }
    }

    /// <summary>What the platform holds for a company, for inspection.</summary>
    public JsonObject? Dump(string companyId)
    {
        lock (_lock)
        {
            if (!_companies.ContainsKey(companyId)) return null;
            var dump = new JsonObject();
            foreach (var ((company, kind), set) in _records.Where(r => string.Equals(r.Key.Company, companyId, StringComparison.OrdinalIgnoreCase)))
                dump[kind] = new JsonObject(set.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone())));
            dump["postings"] = new JsonObject(_documents.GetValueOrDefault(companyId, [])
                .Where(d => d.Posting is not null).Select(d => KeyValuePair.Create(d.Id, (JsonNode?)d.Posting!.DeepClone())));
            return dump;
        }
    }
}
