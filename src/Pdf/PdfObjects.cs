using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Talvibex.Core.Pdf;

// =====================================================================
//  PdfObjects — árvore de objetos COS (ISO 32000-2 §7.3).
//  Arrays e dicionários guardam o documento de origem ("Owner") apenas
//  para resolver referências indiretas; sem ele ficam detached.
// =====================================================================

/// <summary>Base de todo objeto da sintaxe de objetos do PDF.</summary>
public abstract class PdfObject
{
    /// <summary>Serialização de depuração. Não é o caminho do escritor.</summary>
    public override string ToString() => PdfSerializer.ToText(this);
}

/// <summary>O objeto null do COS (§7.3.9). Singleton <see cref="Instance"/>.</summary>
public sealed class PdfNull : PdfObject
{
    private PdfNull() { }
    public static readonly PdfNull Instance = new();
}

/// <summary>Booleano do COS (§7.3.2). Singletons <see cref="True"/>/<see cref="False"/>.</summary>
public sealed class PdfBoolean : PdfObject
{
    public bool Value { get; }
    public PdfBoolean(bool value) => Value = value;
    public static PdfBoolean Of(bool v) => v ? True : False;
    public static readonly PdfBoolean True = new(true);
    public static readonly PdfBoolean False = new(false);
}

/// <summary>Inteiro assinado 64-bit (§7.3.3).</summary>
public sealed class PdfInteger : PdfObject
{
    public long Value { get; }
    public PdfInteger(long value) => Value = value;

    /// <summary>Cacheia -1..256.</summary>
    public static PdfInteger Of(long v) => v is >= -1 and <= 256 ? Pequenos[v + 1] : new PdfInteger(v);
    /// <summary>
    /// Index v+1 maps -1..256 to 0..257, which is why 258 entries are built.
    /// </summary>
    private static readonly PdfInteger[] Pequenos = Enumerable.Range(-1, 258).Select(i => new PdfInteger(i)).ToArray();

    public override bool Equals(object obj) => obj is PdfInteger o && o.Value == Value;
    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>Real (§7.3.3), guardado como double.</summary>
public sealed class PdfReal : PdfObject
{
    public double Value { get; }
    public PdfReal(double value) => Value = value;
    public override bool Equals(object obj) => obj is PdfReal o && o.Value.Equals(Value);
    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>
/// String de bytes inerte (§7.3.4). O conteúdo fica cru; interpretação
/// PDFDocEncoding/UTF-16/UTF-8 é protocolo do acessor.
/// </summary>
public sealed class PdfString : PdfObject
{
    public byte[] Value { get; internal set; }
    public bool IsHex { get; }
    public PdfString(byte[] value, bool isHex = false)
    {
        Value = value ?? Array.Empty<byte>();
        IsHex = isHex;
    }

    /// <summary>Texto legível conforme BOM: UTF-16BE (FEFF), UTF-16LE (FFFE), UTF-8 (EF BB BF), senão PDFDocEncoding.</summary>
    public string ToText()
    {
        var b = Value;
        // The byte count after the BOM is rounded down to an even number, so a trailing odd byte
        // is dropped.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, (b.Length - 2) & ~1);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(b, 2, (b.Length - 2) & ~1);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
        var sb = new System.Text.StringBuilder(b.Length);
        foreach (var c in b) sb.Append(PdfDocEncoding.ToChar(c));
        return sb.ToString();
    }

    /// <summary>Texto → PDFDocEncoding quando todos os caracteres cabem; senão UTF-16BE com BOM.</summary>
    public static PdfString FromText(string text)
    {
        text ??= "";
        // One byte per char only holds if every char maps. The first char that does not map
        // switches to UTF-16BE for the whole text.
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            int c = PdfDocEncoding.FromChar(text[i]);
            if (c < 0)
            {
                var be = System.Text.Encoding.BigEndianUnicode.GetBytes(text);
                var bom = new byte[be.Length + 2];
                bom[0] = 0xFE; bom[1] = 0xFF;
                be.CopyTo(bom, 2);
                return new PdfString(bom, false);
            }
            bytes[i] = (byte)c;
        }
        return new PdfString(bytes, false);
    }

    /// <summary>Conteúdo cru como Latin-1.</summary>
    public string ToLatin1() => System.Text.Encoding.Latin1.GetString(Value);
}

/// <summary>
/// Nome (§7.3.5). Interning: nomes curtos (≤64 chars, cache de até 20k) são
/// compartilhados — PDFs reais repetem /S, /Type, /Font, /Length muitas vezes.
/// </summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    public string Value { get; }
    public PdfName(string value) => Value = value ?? "";
    private static readonly ConcurrentDictionary<string, PdfName> Cache = new(StringComparer.Ordinal);

    public static PdfName Of(string value)
    {
        // Long names skip the cache, so distinct long names in a file cannot grow it.
        if (value.Length > 64) return new PdfName(value);      // nomes longos não poluem o cache
        // Once there are over 20k entries, only existing names are reused. New ones are built
        // uncached, since the cache no longer grows.
        if (Cache.Count > 20_000)
            return Cache.TryGetValue(value, out var e) ? e : new PdfName(value);
        return Cache.GetOrAdd(value, v => new PdfName(v));
    }

    // Nomes de uso frequente, criados de antemão no cache.
    public static readonly PdfName Type = Of("Type");
    public static readonly PdfName Subtype = Of("Subtype");
    public static readonly PdfName Page = Of("Page");
    public static readonly PdfName Pages = Of("Pages");
    public static readonly PdfName Catalog = Of("Catalog");
    public static readonly PdfName XObject = Of("XObject");
    public static readonly PdfName Image = Of("Image");
    public static readonly PdfName Form = Of("Form");
    public static readonly PdfName Filter = Of("Filter");
    public static readonly PdfName DecodeParms = Of("DecodeParms");
    public static readonly PdfName Length = Of("Length");
    public static readonly PdfName FlateDecode = Of("FlateDecode");
    public static readonly PdfName DCTDecode = Of("DCTDecode");
    public static readonly PdfName CCITTFaxDecode = Of("CCITTFaxDecode");
    public static readonly PdfName DeviceGray = Of("DeviceGray");
    public static readonly PdfName DeviceRGB = Of("DeviceRGB");
    public static readonly PdfName DeviceCMYK = Of("DeviceCMYK");
    public static readonly PdfName ObjStm = Of("ObjStm");
    public static readonly PdfName XRef = Of("XRef");
    public static readonly PdfName Outlines = Of("Outlines");
    public static readonly PdfName Fit = Of("Fit");
    public static readonly PdfName DP = Of("DP");
    public static readonly PdfName DL = Of("DL");
    public static readonly PdfName N = Of("N");
    public static readonly PdfName First = Of("First");
    public static readonly PdfName Size = Of("Size");
    public static readonly PdfName W = Of("W");
    public static readonly PdfName Root = Of("Root");
    public static readonly PdfName Info = Of("Info");
    public static readonly PdfName ID = Of("ID");
    public static readonly PdfName Producer = Of("Producer");
    public static readonly PdfName CreationDate = Of("CreationDate");
    public static readonly PdfName ModDate = Of("ModDate");

    /// <summary>
    /// Equality is by value, so a cached and an uncached instance of the same name are equal.
    /// </summary>
    public bool Equals(PdfName other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => obj is PdfName o && o.Value == Value;
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(PdfName a, PdfName b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PdfName a, PdfName b) => !(a == b);
}

/// <summary>
/// Referência indireta "num gen R" (§7.3.10) — inerte: só o identificador.
/// Resolução é do PdfDocument.
/// </summary>
public sealed class PdfReference : PdfObject, IEquatable<PdfReference>
{
    public int Number { get; }
    public int Generation { get; }
    public PdfReference(int number, int generation = 0)
    {
        Number = number;
        Generation = generation;
    }
    /// <summary>
    /// The number and generation pair identifies an object. Two separate references to it compare
    /// equal and hash alike.
    /// </summary>
    public bool Equals(PdfReference o) => o != null && o.Number == Number && o.Generation == Generation;
    public override bool Equals(object obj) => obj is PdfReference o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Number, Generation);
}

/// <summary>Array ordenado (§7.3.6). Owner vem do parser; resolução de itens indiretos é do documento.</summary>
public sealed class PdfArray : PdfObject, IList<PdfObject>
{
    private readonly List<PdfObject> _itens;
    /// <summary>Doc de origem (etiqueta; o Array não depende para funcionar). Usado por <see cref="Resolved"/>.</summary>
    internal PdfDocument Owner { get; set; }

    public PdfArray() => _itens = new List<PdfObject>();
    public PdfArray(IEnumerable<PdfObject> itens) => _itens = new List<PdfObject>(itens);
    public PdfArray(params double[] nums) => _itens = nums.Select(PdfSerializer.Number).ToList();

    public PdfObject this[int index]
    {
        get => _itens[index];
        // Null is stored as PdfNull, so items are never null.
        set => _itens[index] = value ?? PdfNull.Instance;
    }
    public int Count => _itens.Count;
    public bool IsReadOnly => false;
    public void Add(PdfObject item) => _itens.Add(item ?? PdfNull.Instance);
    public void Clear() => _itens.Clear();
    public bool Contains(PdfObject item) => _itens.Contains(item);
    public void CopyTo(PdfObject[] array, int arrayIndex) => _itens.CopyTo(array, arrayIndex);
    public IEnumerator<PdfObject> GetEnumerator() => _itens.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public int IndexOf(PdfObject item) => _itens.IndexOf(item);
    public void Insert(int index, PdfObject item) => _itens.Insert(index, item ?? PdfNull.Instance);
    public bool Remove(PdfObject item) => _itens.Remove(item);
    public void RemoveAt(int index) => _itens.RemoveAt(index);

    /// <summary>Item resolvido pelo documento de origem (desfaz referências indiretas) ou o item cru se detached.</summary>
    public PdfObject Resolved(int index)
        => index >= 0 && index < _itens.Count
            ? (Owner is null ? _itens[index] : Owner.Resolve(_itens[index]))
            : PdfNull.Instance;

    /// <summary>Item do tipo informado após resolução; null se ausente/tipo errado.</summary>
    public T Get<T>(int index) where T : PdfObject => Resolved(index) as T;
    /// <summary>Valor numérico do item (resolvido) ou null.</summary>
    public double? GetNumber(int index) => PdfSerializer.AsNumber(Resolved(index));
}

/// <summary>
/// Dicionário COS (§7.3.7). Ordem de chaves preservada (lista interna),
/// chaves tratadas como Ordinal (case-sensitive).
/// </summary>
public sealed class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<string, PdfObject>>
{
    /// <summary>Doc de origem (etiqueta; só para resolução via Resolved*).</summary>
    internal PdfDocument Owner { get; set; }
    private readonly List<string> _ordem = new();
    private readonly Dictionary<string, PdfObject> _valores = new(StringComparer.Ordinal);

    public PdfDictionary() { }

    /// <summary>Acesso seco pela chave; null se ausente (nunca KeyNotFoundException).</summary>
    public PdfObject this[string key]
    {
        // A missing key gives null here, while Resolved gives PdfNull.Instance, so callers must
        // check for the one each uses.
        get => _valores.TryGetValue(key, out var v) ? v : null;
        set
        {
            // Setting null removes the key. Set with null stores PdfNull instead.
            if (value is null) Remove(key);
            else Set(key, value);
        }
    }

    public int Count => _ordem.Count;
    public IReadOnlyList<string> Keys => _ordem;
    public bool ContainsKey(string key) => _valores.ContainsKey(key);

    public PdfDictionary Set(string key, PdfObject obj)
    {
        // Overwriting an existing key keeps its first position in the key order.
        if (!_valores.ContainsKey(key)) _ordem.Add(key);
        _valores[key] = obj ?? PdfNull.Instance;
        return this;
    }

    /// <summary>Atalho: set(key, PdfName.Of(name)).</summary>
    public PdfDictionary Set(string key, string name) => Set(key, PdfName.Of(name));
    public PdfDictionary Set(string key, long value) => Set(key, PdfInteger.Of(value));
    public PdfDictionary Set(string key, double value) => Set(key, PdfSerializer.Number(value));

    public bool Remove(string key)
    {
        if (!_valores.Remove(key)) return false;
        // Removal scans the order list, so it costs O(n) in key count.
        _ordem.Remove(key);
        return true;
    }

    /// <summary>Valor resolvido pelo documento de origem (desfaz ponteiro indireto) ou o valor cru se a dict nasceu detached.</summary>
    // PdfName keys hand on to the string ones.
    public PdfObject this[PdfName key] { get => this[key.Value]; set => this[key.Value] = value; }
    public bool ContainsKey(PdfName key) => ContainsKey(key.Value);
    public bool Remove(PdfName key) => Remove(key.Value);
    public PdfObject Resolved(PdfName key) => Resolved(key.Value);
    public PdfDictionary Set(PdfName key, PdfObject obj) => Set(key.Value, obj);
    public PdfDictionary Set(PdfName key, long value) => Set(key.Value, value);

    public PdfObject Resolved(string key)
        => _valores.TryGetValue(key, out var v) ? (Owner is null ? v : Owner.Resolve(v)) : PdfNull.Instance;
    /// <summary>Valor resolvido do tipo informado; null se ausente/tipo errado.</summary>
    public T Get<T>(string key) where T : PdfObject => Resolved(key) as T;
    /// <summary>Valor resolvido como nome (sem a barra), null se ausente/tipo errado.</summary>
    public string GetName(string key) => (Resolved(key) as PdfName)?.Value;
    /// <summary>Valor resolvido como número (PdfInteger/PdfReal), null se ausente/tipo errado.</summary>
    public double? GetNumber(string key) => PdfSerializer.AsNumber(Resolved(key));
    /// <summary>Valor inteiro exato (PdfInteger, ou PdfReal arredondado para long quando dentro do range). Coordenadas/dimensões inteiras devem usar ESTA variante, não double.</summary>
    public long? GetInt(string key) => Resolved(key) switch
    {
        PdfInteger i => i.Value,
        PdfReal r when !double.IsNaN(r.Value) && Math.Abs(r.Value) < 9e18 => (long)Math.Round(r.Value),
        _ => null,
    };
    /// <summary>Valor resolvido como booleano, null se ausente/tipo errado.</summary>
    public bool? GetBool(string key) => (Resolved(key) as PdfBoolean)?.Value;
    /// <summary>/Type igual ao nome informado (ex.: IsType("Page")).</summary>
    public bool IsType(string type) => GetName("Type") == type;

    public IEnumerator<KeyValuePair<string, PdfObject>> GetEnumerator()
    {
        foreach (var k in _ordem) yield return new KeyValuePair<string, PdfObject>(k, _valores[k]);
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Cópia rasa (valores compartilhados), com o mesmo documento de origem.</summary>
    public PdfDictionary ShallowClone()
    {
        var d = new PdfDictionary { Owner = Owner };
        // Only the key order and value references are copied. Changing a nested array or dict
        // shows up in both copies.
        foreach (var k in _ordem) d.Set(k, _valores[k]);
        return d;
    }
}
