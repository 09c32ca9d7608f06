using System.Collections.Concurrent;

namespace Talvibex.Core.Fontes;

/// <summary>
/// Fontes TrueType/OpenType instaladas (.ttf, .otf, .ttc), indexadas por família. Resolve famílias
/// pedidas com substitutas de métricas compatíveis e acha uma fonte para caracteres ausentes.
/// Cada face é carregada uma só vez, na primeira vez que é usada.
/// </summary>
public sealed class CatalogoFontes
{
    private static readonly Lazy<CatalogoFontes> _padrao = new(() => new CatalogoFontes(PastasSistema()));

    /// <summary>Catálogo das pastas de fontes do sistema (Windows, Linux e macOS).</summary>
    public static CatalogoFontes Padrao => _padrao.Value;

    private sealed record Face(string Caminho, int Indice, string Familia, IReadOnlyList<string> Nomes,
        int Peso, int Largura, bool Negrito, bool Italico, int[] Cobertura);

    private readonly List<Face> _faces = [];
    private readonly Dictionary<string, List<Face>> _porFamilia = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string, int), FonteTrueType> _carregadas = [];
    private readonly ConcurrentDictionary<(int, bool), FonteTrueType?> _porCaractere = new();

    // Families of one group share metrics, so the first installed one stands in for a missing one.
    private static readonly string[][] Equivalentes =
    [
        ["Arial", "Helvetica", "Liberation Sans"],
        ["Times New Roman", "Times", "Liberation Serif"],
        ["Courier New", "Courier", "Liberation Mono"],
        ["Calibri", "Carlito", "Calibri Light"],
        ["Cambria", "Caladea"],
    ];

    // Used, in this order, when the family and its equivalents are missing.
    private static readonly string[] Reservas = ["Carlito", "Calibri", "Liberation Sans", "Arial", "DejaVu Sans"];

    /// <summary>Cria o catálogo com as fontes das pastas dadas (e suas subpastas).</summary>
    public CatalogoFontes(IEnumerable<string> pastas)
    {
        var arquivos = pastas.Where(Directory.Exists).Distinct()
            .SelectMany(p => Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            .Where(a => Path.GetExtension(a).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc")
            .Order(StringComparer.Ordinal).ToList();
        var lidas = new List<Face>[arquivos.Count];
        Parallel.For(0, arquivos.Count, i => lidas[i] = LerArquivo(arquivos[i]));
        foreach (var f in lidas.SelectMany(l => l))
        {
            _faces.Add(f);
            foreach (string nome in f.Nomes)
            {
                if (!_porFamilia.TryGetValue(nome, out var l)) _porFamilia[nome] = l = [];
                l.Add(f);
            }
        }
    }

    private static List<Face> LerArquivo(string caminho)
    {
        var res = new List<Face>();
        try
        {
            byte[] dados = File.ReadAllBytes(caminho);
            int total = FonteTrueType.ContarFaces(dados);
            for (int i = 0; i < total; i++)
            {
                var f = FonteTrueType.Carregar(dados, i);
                // Faces without outlines, or whose licence forbids embedding, cannot be used in a PDF.
                if (!f.PermiteIncorporar || !(f.ContornosTrueType || f.ContornosCff) || f.Familia.Length == 0) continue;
                res.Add(new Face(caminho, i, f.Familia, f.TodosNomesFamilia, f.Peso, f.ClasseLargura, f.Negrito, f.Italico, f.Cobertura()));
            }
        }
        // A damaged or unreadable file is skipped.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or ArgumentOutOfRangeException or IndexOutOfRangeException) { }
        return res;
    }

    private static IEnumerable<string> PastasSistema()
    {
        string casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string? dados = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(local, "Microsoft", "Windows", "Fonts"),
            "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(casa, ".fonts"),
            Path.Combine(string.IsNullOrEmpty(dados) ? Path.Combine(casa, ".local", "share") : dados, "fonts"),
            "/System/Library/Fonts", "/Library/Fonts",
            Path.Combine(casa, "Library", "Fonts"),
        ];
    }

    /// <summary>
    /// Fonte para a família pedida, no corte mais próximo do estilo. Sem a família, usa uma de
    /// métricas compatíveis ou a fonte padrão e marca <see cref="FonteResolvida.Substituida"/>;
    /// o estilo que a face escolhida não tem fica marcado como sintético.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nenhuma fonte utilizável instalada.</exception>
    public FonteResolvida Resolver(string familia, bool negrito, bool italico)
    {
        string pedido = familia?.Trim() ?? "";
        bool substituida = false;
        if (!_porFamilia.TryGetValue(pedido, out var faces))
        {
            substituida = true;
            var grupo = Equivalentes.FirstOrDefault(g => g.Contains(pedido, StringComparer.OrdinalIgnoreCase)) ?? [];
            faces = grupo.Concat(Reservas).Select(n => _porFamilia.GetValueOrDefault(n)).FirstOrDefault(l => l != null)
                ?? (_faces.Count > 0 ? _faces.Where(f => f.Familia == _faces[0].Familia).ToList()
                    : throw new InvalidOperationException("Nenhuma fonte TrueType ou OpenType foi encontrada neste computador."));
        }
        Face face = faces.MinBy(f => Distancia(f, negrito, italico))!;
        return new FonteResolvida
        {
            Fonte = Carregar(face),
            FamiliaPedida = pedido,
            Substituida = substituida,
            NegritoSintetico = negrito && !face.Negrito && face.Peso < 600,
            ItalicoSintetico = italico && !face.Italico,
        };
    }

    // Style mismatch weighs most, then distance from the regular (400) or bold (700) weight and
    // from the normal width.
    private static int Distancia(Face f, bool negrito, bool italico) =>
        (f.Italico != italico ? 100_000 : 0) + ((f.Negrito || f.Peso >= 600) != negrito ? 10_000 : 0)
        + Math.Abs(f.Peso - (negrito ? 700 : 400)) + (10 * Math.Abs(f.Largura - 5));

    /// <summary>
    /// Fonte instalada que tem glifo para <paramref name="codepoint"/>, preferindo faces romanas no
    /// peso pedido; null quando nenhuma tem.
    /// </summary>
    public FonteTrueType? FonteParaCaractere(int codepoint, bool negrito) =>
        _porCaractere.GetOrAdd((codepoint, negrito), k =>
        {
            Face? f = _faces.Where(x => TabelaCmap.CoberturaContem(x.Cobertura, k.Item1))
                .MinBy(x => Distancia(x, k.Item2, false));
            return f == null ? null : Carregar(f);
        });

    private FonteTrueType Carregar(Face f)
    {
        // Locked, so a face is never loaded twice and callers can compare instances.
        lock (_carregadas)
        {
            if (!_carregadas.TryGetValue((f.Caminho, f.Indice), out var fonte))
                _carregadas[(f.Caminho, f.Indice)] = fonte = FonteTrueType.CarregarArquivo(f.Caminho, f.Indice);
            return fonte;
        }
    }
}
