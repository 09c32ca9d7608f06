using System.Collections.Generic;
using System.IO;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Fluxo de objeto PDF. Pode ser criado a partir de dados em memória (via construtor
/// ou ao editar um fluxo do disco com SetData) ou apenas externo:
/// dados remanescentes no arquivo de origem, lidos sob demanda (via <see cref="Origin"/>).
/// A decodificação segue a cadeia de filtros sob demanda.
/// </summary>
public sealed class PdfStream : PdfObject
{
    private byte[]? _data;

    public PdfDictionary Dictionary { get; }

    /// <summary>Origem no arquivo, null se o fluxo já está totalmente em memória ou veio de SetData.</summary>
    internal StreamOrigin? Origin { get; private set; }

    public bool IsModified { get; private set; }

    public PdfStream(PdfDictionary dictionary, byte[] rawData)
    {
        Dictionary = dictionary ?? new PdfDictionary();
        _data = rawData ?? [];
        IsModified = true;
    }

    internal PdfStream(PdfDictionary dictionary, StreamOrigin origin)
    {
        Dictionary = dictionary;
        Origin = origin;
    }

    /// <summary>
    /// Nova instância sobre o MESMO conteúdo com dicionário distinto. Conteúdo em memória
    /// é compartilhado por referência e o estado de modificação é refletido no filho.
    /// </summary>
    internal PdfStream ShareData(PdfDictionary novoDict)
    {
        if (_data != null)
        {
            return new PdfStream(novoDict, _data) { IsModified = IsModified };
        }

        return new PdfStream(novoDict, Origin!);
    }

    public bool IsInMemory => _data != null;

    /// <summary>Nomes dos filtros em ordem (normalizados, sem Crypt).</summary>
    public IReadOnlyList<string> Filters =>
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(FilterChain(), f => f.Name));

    /// <summary>(filtro normalizado, parâmetros) em ordem; suporta abrevs e arrays paralelos.</summary>
    internal List<(string Name, PdfDictionary? Parms)> FilterChain()
    {
        var lista = new List<(string Name, PdfDictionary? Parms)>();
        var doc = Dictionary.Owner;
        var f = Dictionary.Resolved(PdfName.Filter);
        var p = Dictionary.Resolved(PdfName.DecodeParms);
        if (p is PdfNull) p = Dictionary.Resolved(PdfName.DP);

        if (f is PdfName n)
        {
            lista.Add((PdfFilters.Normalize(n.Value),
                (doc == null ? p : doc.Resolve(p is PdfArray pa && pa.Count > 0 ? pa[0] : p)) as PdfDictionary));
        }
        else if (f is PdfArray fa)
        {
            for (int i = 0; i < fa.Count && i < 32; i++)
            {
                if ((doc == null ? fa[i] : doc.Resolve(fa[i])) is not PdfName fn) continue;
                PdfObject? pp = p is PdfArray ppa ? (i < ppa.Count ? ppa[i] : PdfNull.Instance)
                                                  : (i == 0 ? p : PdfNull.Instance);
                if (doc != null) pp = doc.Resolve(pp);
                lista.Add((PdfFilters.Normalize(fn.Value), pp as PdfDictionary));
            }
        }
        lista.RemoveAll(x => x.Name == "Crypt");
        return lista;
    }

    /// <summary>Tamanho dos dados brutos (Length pode ser indireto, mas aqui é um inteiro resolvido).</summary>
    public long RawLength => _data?.Length ?? (Origin!.Doc.StreamCrypt(this) is CryptMethod.AesV2 or CryptMethod.AesV3 ? Math.Max(0, Origin.Length - 16) : Origin.Length);

    internal long? KnownRawLength => _data != null ? _data.Length : (Origin!.Doc.StreamCrypt(this) is CryptMethod.AesV2 or CryptMethod.AesV3 ? null : Origin.Length);

    /// <summary>Dados brutos (como gravados no fluxo).</summary>
    public byte[] GetRawData() => _data ?? Origin!.Doc.ReadStreamRaw(this, Origin!);

    /// <summary>
    /// Dados decodificados até o último filtro NÃO genérico (imagem): DCT, JPX, JBIG2 e
    /// CCITT ficam para o decodificador de imagem que consome o resultado. Se algum
    /// filtro genérico falhar, devolve os dados até aquele ponto (como faz o MuPDF).
    /// </summary>
    public byte[] GetDecodedData() => DecodeUntilImageFilter(out _, out _);

    /// <summary>
    /// Como <see cref="GetDecodedData"/>, informando o filtro de imagem pendente
    /// (null se a cadeia acabou nos genéricos) e seus DecodeParms.
    /// </summary>
    internal byte[] DecodeUntilImageFilter(out string? imageFilter, out PdfDictionary? imageParms)
    {
        imageFilter = null;
        imageParms = null;
        var data = GetRawData();
        foreach (var (name, parms) in FilterChain())
        {
            if (PdfFilters.IsImageFilter(name))
            {
                imageFilter = name; imageParms = parms;
                return data;
            }
            var decoded = PdfFilters.Decode(name, data, parms);
            if (decoded == null)
            {
                imageFilter = name; imageParms = parms;   // filtro inválido: usa os dados crus
                return data;
            }
            data = decoded;
        }
        return data;
    }

    /// <summary>Substitui os dados do fluxo e ajusta /Filter, /DecodeParms e Length (usado na escrita para compactar e ao editar).</summary>
    public void SetData(byte[] data, PdfObject? filter, PdfObject? decodeParms)
    {
        _data = data ?? [];
        Origin = null;
        IsModified = true;
        Dictionary.Remove(PdfName.DP);
        if (filter == null || filter is PdfNull) Dictionary.Remove(PdfName.Filter);
        else Dictionary.Set(PdfName.Filter, filter);
        if (decodeParms == null || decodeParms is PdfNull) Dictionary.Remove(PdfName.DecodeParms);
        else Dictionary.Set(PdfName.DecodeParms, decodeParms);
        Dictionary.Set(PdfName.Length, PdfInteger.Of(_data.Length));
    }

    /// <summary>Copia os bytes brutos sem carregar tudo na memória (usado ao gravar o arquivo).</summary>
    public long CopyRawTo(Stream dest)
    {
        if (_data != null)
        {
            dest.Write(_data);
            return _data.Length;
        }
        using var s = Origin!.Doc.OpenStreamRaw(this, Origin!);
        var buf = new byte[1024 * 1024];   // 1 MB por leitura
        long total = 0;
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            dest.Write(buf, 0, n);
            total += n;
        }
        return total;
    }
}
