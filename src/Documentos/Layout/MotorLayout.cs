/*
 * Lays out a flow document into pages and writes it out as a PDF. ComporBlocos turns paragraphs
 * and tables into stacked boxes. Paginar places those boxes between a top and bottom limit derived
 * from margins and header and footer heights, splitting any box that does not fit. Gravar then
 * draws each page's header, footer and placed boxes onto a Tela, builds page resources and link
 * annotations, embeds fonts and saves. Paginar must run first, and Gravar must draw every page
 * before embedding fonts, because font references are reserved during drawing and filled only at
 * the end.
 */
using Talvibex.Core.Fontes;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using System.Security.Cryptography;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>
/// One PdfBuilder and its image and font caches live as long as the instance, so references handed
/// out while drawing stay valid until Save.
/// </summary>
internal sealed class MotorLayout
{
    public FontesDocumento Fontes { get; }
    /// <summary>
    /// This is the same list given to the constructor and to FontesDocumento, so warnings from
    /// fonts and images all land in the caller's list.
    /// </summary>
    public List<string> Avisos { get; }
    public double TabulacaoPadrao { get; set; } = 36;

    private readonly PdfBuilder _b = new();
    private readonly CompositorParagrafo _par;
    /// <summary>
    /// Keyed by the hex SHA-1 of the image bytes. A null value records an image that failed to
    /// load, so it is not decoded again and is drawn as an empty frame.
    /// </summary>
    private readonly Dictionary<string, PdfReference?> _imagens = [];
    /// <summary>
    /// Ensures the unsupported-image warning is added at most once per instance, however many
    /// images fail.
    /// </summary>
    private bool _avisoImagem;
    /// <summary>
    /// Maps font resource names to object references reserved while pages are drawn.
    /// Fontes.Incorporar fills these objects after all pages exist, so every page shares one object
    /// per font.
    /// </summary>
    private readonly Dictionary<string, PdfReference> _fontesReservadas = [];

    public MotorLayout(CatalogoFontes catalogo, List<string> avisos)
    {
        Avisos = avisos;
        Fontes = new FontesDocumento(catalogo, avisos);
        // The paragraph compositor is built with a back reference to this engine.
        _par = new CompositorParagrafo(this);
    }

    /// <summary>
    /// Resolves the font face from the text's family, bold and italic flags through the document's
    /// fonts.
    /// </summary>
    public EstiloFonte Estilo(PropsTexto p) => Fontes.Estilo(p.Fonte, p.Negrito, p.Italico);

    /// <summary>Compõe uma sequência de blocos em caixas empilhadas.</summary>
    public List<Caixa> ComporBlocos(List<Bloco> blocos, double largura, bool dentroDeCelula = false)
    {
        // ultimoPar holds the last paragraph box so that contextual spacing can collapse across
        // the boundary. proximaNovaPagina carries a pending page break to the next box that is
        // produced.
        List<Caixa> cs = [];
        CaixaParagrafo? ultimoPar = null;
        bool proximaNovaPagina = false;
        foreach (Bloco b in blocos)
        {
            switch (b)
            {
                case Paragrafo par:
                    {
                        List<CaixaParagrafo> caixas = _par.Compor(par, largura);
                        // The code indexes caixas[0] and caixas[^1], so Compor must return at
                        // least one box. The first box receives spacing and break changes, and the
                        // last becomes ultimoPar.
                        CaixaParagrafo primeira = caixas[0];
                        // Espaçamento contextual entre parágrafos do mesmo estilo (opção do documento).
                        if (ultimoPar is not null && par.Props.EspacamentoContextual && ultimoPar.Props.EspacamentoContextual
                            && ultimoPar.Props.Estilo == par.Props.Estilo)
                        {
                            // Both sides are zeroed and recalculated so the box heights drop the
                            // removed space. For example, two same-style paragraphs with 6 after
                            // and 12 before end up with no gap between them.
                            ultimoPar.EspacoDepois = 0;
                            ultimoPar.Recalcular();
                            primeira.EspacoAntes = 0;
                            primeira.Recalcular();
                        }
                        // A page break produces no box of its own. It is attached to the next
                        // paragraph or table, so a break with nothing after it is dropped.
                        if (proximaNovaPagina)
                        {
                            primeira.QuebraPaginaAntes = true;
                            proximaNovaPagina = false;
                        }
                        cs.AddRange(caixas);
                        ultimoPar = caixas[^1];
                        break;
                    }
                case Tabela tab:
                    {
                        // An empty table yields no box, leaves a pending break for the next block
                        // and keeps ultimoPar, so spacing can still collapse across it.
                        if (tab.Linhas.Count == 0)
                        {
                            break;
                        }

                        CaixaTabela ct = CompositorTabela.Compor(this, tab, largura);
                        if (proximaNovaPagina)
                        {
                            ct.QuebraPaginaAntes = true;
                            proximaNovaPagina = false;
                        }
                        cs.Add(ct);
                        // Resetting ultimoPar after a table stops contextual spacing from reaching
                        // back past the table.
                        ultimoPar = null;
                        break;
                    }
                case QuebraPaginaBloco qb:
                    // Inside table cells and floating content, page breaks are ignored because
                    // those boxes are drawn in place rather than paginated.
                    if (!dentroDeCelula)
                    {
                        proximaNovaPagina = true;
                    }
                    break;
            }
        }
        return cs;
    }

    /// <summary>
    /// Returns the total stacked height together with the boxes. A null or empty list gives (0,
    /// []), which the callers use to skip the header or footer.
    /// </summary>
    private (double altura, List<Caixa> caixas) ComporCabecalho(List<Bloco>? blocos, double largura)
    {
        if (blocos is null || blocos.Count == 0)
        {
            return (0, []);
        }

        List<Caixa> cs = ComporBlocos(blocos, largura);
        return (Pilhas.Altura(cs), cs);
    }

    // ---------------- paginação ----------------

    public List<PaginaLayout> Paginar(DocumentoFluxo doc, CancellationToken ct)
    {
        List<PaginaLayout> paginas = [];
        PaginaLayout? pag = null;
        // y is the current vertical position measured down from the top of the page. numero is the
        // running page number, which carries across sections.
        double y = 0;
        int numero = 0;

        foreach (Secao sec in doc.Secoes)
        {
            ct.ThrowIfCancellationRequested();
            Pagina pg = sec.Pagina;
            // The text width has a floor of 36. For example, a page 612 wide with margins of 300
            // and 300 still composes at width 36.
            double largura = Math.Max(36, pg.Largura - pg.MargemEsquerda - pg.MargemDireita);

            (double hc, _) = ComporCabecalho(sec.Cabecalho, largura);
            // First-page header and footer heights are computed only when the section uses a
            // different first page. Otherwise they count as 0.
            double hcp = sec.PrimeiraDiferente ? ComporCabecalho(sec.CabecalhoPrimeira, largura).altura : 0;
            (double hr, _) = ComporCabecalho(sec.Rodape, largura);
            double hrp = sec.PrimeiraDiferente ? ComporCabecalho(sec.RodapePrimeira, largura).altura : 0;

            // The body starts below the header when one exists. For example, a top margin of 72, a
            // header distance of 36 and a tallest header of 50 give max(72, 86) = 86.
            double topo = Math.Max(pg.MargemSuperior, (sec.Cabecalho != null || sec.CabecalhoPrimeira != null ? pg.DistanciaCabecalho + Math.Max(hc, sec.PrimeiraDiferente ? hcp : 0) : 0));
            // The bottom limit mirrors the top. For example, a height of 792, a bottom margin of
            // 72, a footer distance of 36 and a footer of 20 give min(720, 736) = 720.
            double baseY = Math.Min(pg.Altura - pg.MargemInferior,
                (sec.Rodape != null || sec.RodapePrimeira != null ? pg.Altura - pg.DistanciaRodape - Math.Max(hr, sec.PrimeiraDiferente ? hrp : 0) : pg.Altura));
            // If fewer than 72 units of body would remain, headers and footers are ignored for the
            // limits and the plain margins apply.
            if (baseY - topo < 72)
            {
                topo = pg.MargemSuperior;
                baseY = pg.Altura - pg.MargemInferior;
            }

            List<Caixa> caixas = ComporBlocos(sec.Blocos, largura);
            bool primeiraDaSecao = true;

            void NovaPagina()
            {
                // The first page of a section takes NumeroInicial when it is set; every other page
                // takes the previous number plus one. For example, NumeroInicial 5 gives pages 5,
                // 6, 7 and so on.
                numero = primeiraDaSecao && sec.NumeroInicial is int inicial ? inicial : numero + 1;
                pag = new PaginaLayout
                {
                    Secao = sec,
                    Numero = numero,
                    PrimeiraDaSecao = primeiraDaSecao,
                    Largura = pg.Largura,
                    Altura = pg.Altura,
                    Topo = topo,
                    Base = baseY,
                    MargemEsq = pg.MargemEsquerda,
                    MargemDir = pg.MargemDireita
                };
                primeiraDaSecao = false;
                paginas.Add(pag);
                y = topo;
            }

            // The first section always opens a page. A later section continues on the current page
            // unless it is flagged to start a new one, and in that case it claims no first page,
            // so its NumeroInicial and first-page header are not applied.
            if (pag is null || sec.ComecaEmPaginaNova)
            {
                NovaPagina();
            }
            else
            {
                primeiraDaSecao = false;
            }

            for (int i = 0; i < caixas.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                Caixa cx = caixas[i];
                // An explicit break on a page that is still empty is ignored, so no blank page is
                // emitted.
                if (cx.QuebraPaginaAntes && pag!.Itens.Count > 0)
                {
                    NovaPagina();
                }
                // "Manter com o próximo" numa quebra de página: se o prefixo (até o bloco que
                // realmente não quer separação) não cabe no que resta da página, começa outra.
                if (cx.ManterComProxima && pag!.Itens.Count > 0 && i + 1 < caixas.Count)
                {
                    // Sums the chain of keep-with-next boxes, looking at most five boxes ahead.
                    // The last box counts only its AlturaMinimaInicial. For example, A(keep, 30),
                    // B(keep, 40) and C(min 12) give a total of 82.
                    double total = cx.Altura;
                    for (int j = i + 1; j < caixas.Count && caixas[j - 1].ManterComProxima && j - i <= 5; j++)
                    {
                        if (caixas[j].ManterComProxima && j + 1 < caixas.Count)
                        {
                            total += caixas[j].Altura;
                        }
                        else
                        {
                            total += caixas[j].AlturaMinimaInicial;
                            break;
                        }
                    }
                    // The chain moves to a new page only if it does not fit in the space left and
                    // would fit on an empty page, so an oversized chain is placed where it is. The
                    // 0.01 absorbs floating-point rounding.
                    if (y + total > baseY + 0.01 && total <= baseY - topo)
                    {
                        NovaPagina();
                        // The box now starts at the top of a page, so its before-spacing is
                        // removed.
                        cx.SuprimirEspacoAntes();
                    }
                }

                // This caps the number of split-and-place rounds for a single box at 10000.
                int safety = 0;
                while (cx != null && safety++ < 10000)
                {
                    if (y + cx.Altura <= baseY + 0.01)
                    {
                        pag!.Itens.Add((cx, y));
                        y = y + cx.Altura;
                        break;
                    }
                    (Caixa? parte, Caixa? resto) = cx.Dividir(baseY - y, false);
                    if (parte is not null)
                    {
                        pag!.Itens.Add((parte, y));
                        y = y + parte.Altura;
                        if (resto is null)
                        {
                            break;
                        }

                        NovaPagina();
                        cx = resto;
                        // The continuation starts at the top of a new page, so its before-spacing
                        // is dropped.
                        cx.SuprimirEspacoAntes();
                        continue;
                    }
                    // não coube nenhum pedaço: se a página atual já tem conteúdo, vai para a seguinte
                    if (pag!.Itens.Count > 0)
                    {
                        NovaPagina();
                        cx.SuprimirEspacoAntes();
                        continue;
                    }
                    // página vazia e nada parte: força o que couber (ou nada, como último recurso)
                    (Caixa? parte2, Caixa? resto2) = cx.Dividir(baseY - y, true);
                    if (parte2 is not null)
                    {
                        pag.Itens.Add((parte2, y));
                        y = y + parte2.Altura;
                        if (resto2 is null)
                        {
                            break;
                        }

                        NovaPagina();
                        cx = resto2;
                        continue;
                    }
                    pag.Itens.Add((cx, y));
                    y = y + cx.Altura;
                    break;
                }
            }
        }

        // This is reachable only when the document has no sections, because the first section
        // always opens a page. The output then gets one blank page with default dimensions.
        if (paginas.Count == 0)
        {
            Secao sec = doc.Secoes.FirstOrDefault() ?? new Secao();
            paginas.Add(new PaginaLayout
            {
                Secao = sec,
                Numero = 1,
                Largura = sec.Pagina.Largura,
                Altura = sec.Pagina.Altura,
                Topo = sec.Pagina.MargemSuperior,
                Base = sec.Pagina.Altura - sec.Pagina.MargemInferior,
                MargemEsq = sec.Pagina.MargemEsquerda,
                MargemDir = sec.Pagina.MargemDireita
            });
        }
        return paginas;
    }

    // ---------------- gravação ----------------

    public void Gravar(DocumentoFluxo doc, List<PaginaLayout> paginas, string saida,
        IProgress<(double pct, string msg)>? progresso, CancellationToken ct)
    {
        // total feeds TotalPaginas for every page and the progress messages.
        int total = paginas.Count;
        List<(PdfReference page, Tela tela)> hyperlinks = [];
        for (int i = 0; i < paginas.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Drawing covers 40 to 90 percent of the progress. For example, with 10 pages, i = 5
            // reports 65.
            progresso?.Report((40 + (50.0 * i / total), $"Desenhando página {i + 1} de {total}…"));
            PaginaLayout p = paginas[i];
            Tela tela = new(p.Largura, p.Altura);
            ContextoDesenho ctx = new()
            {
                Tela = tela,
                NumeroPagina = p.Numero,
                TotalPaginas = total,
                Motor = this,
                LarguraPagina = p.Largura,
                AlturaPagina = p.Altura,
                MargemEsquerda = p.MargemEsq,
                MargemDireita = p.MargemDir,
                MargemSuperior = p.Secao.Pagina.MargemSuperior,
                MargemInferior = p.Secao.Pagina.MargemInferior
            };

            // cabeçalho e rodapé da seção
            Secao sec = p.Secao;
            // This uses the same width formula as Paginar, so headers wrap the same way as when
            // their heights were measured.
            double largura = Math.Max(36, p.Largura - p.MargemEsq - p.MargemDir);
            // The first-page header and footer variants apply only on a section's first page when
            // PrimeiraDiferente is set.
            bool ds = p.PrimeiraDaSecao && sec.PrimeiraDiferente;
            List<Bloco>? cab = ds ? sec.CabecalhoPrimeira : sec.Cabecalho;
            List<Bloco>? rod = ds ? sec.RodapePrimeira : sec.Rodape;
            // Headers and footers are composed again for each page instead of reusing the boxes
            // from Paginar.
            List<Caixa> cabC = ComporCabecalho(cab, largura).caixas;
            double yc = sec.Pagina.DistanciaCabecalho;
            foreach (Caixa cx in cabC)
            {
                cx.Desenhar(ctx, p.MargemEsq, yc);
                yc += cx.Altura;
            }
            (double rh, List<Caixa> rodC) = ComporCabecalho(rod, largura);
            // The footer's bottom edge sits DistanciaRodape above the page bottom. For example,
            // 792 - 36 - 20 = 736 is where it starts.
            yc = p.Altura - sec.Pagina.DistanciaRodape - rh;
            foreach (Caixa cx in rodC)
            {
                cx.Desenhar(ctx, p.MargemEsq, yc);
                yc += cx.Altura;
            }

            // Body boxes are drawn at the y positions that Paginar recorded, all starting at the
            // left margin.
            foreach ((Caixa cx, double ty) in p.Itens)
            {
                cx.Desenhar(ctx, p.MargemEsq, ty);
            }

            // recursos da página: fontes e imagens (os hyperlinks viram anotações depois)
            PdfDictionary res = [];
            if (tela.Fontes.Count > 0)
            {
                PdfDictionary fd = [];
                // An ordinal sort keeps the key order deterministic. Each key is reserved once
                // across all pages, so pages share a single font object.
                foreach (string key in tela.Fontes.OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (!_fontesReservadas.TryGetValue(key, out PdfReference? r))
                    {
                        _fontesReservadas[key] = r = _b.Reserve();
                    }

                    fd.Set(key, r);
                }
                res.Set("Font", fd);
            }
            if (tela.Imagens.Count > 0)
            {
                PdfDictionary xo = [];
                foreach ((string key, PdfReference r) in tela.Imagens)
                {
                    xo.Set(key, r);
                }
                res.Set("XObject", xo);
            }
            PdfReference page = _b.AddPage(p.Largura, p.Altura, tela.Conteudo(), res, 0);
            // The page reference and its Tela are kept so link annotations can be attached after
            // every page exists.
            hyperlinks.Add((page, tela));
        }

        // Anotações de hyperlink (externos) — Rect em espaço da página (PDF: origem no canto inferior).
        foreach ((PdfReference page, Tela tela) in hyperlinks)
        {
            if (tela.Links.Count == 0)
            {
                continue;
            }
            PdfArray annots = [];
            foreach ((double lx, double ly, double lw, double lh, string url) in tela.Links)
            {
                // Only absolute URIs become annotations; relative or malformed ones are skipped
                // silently.
                if (!Uri.TryCreate(url, UriKind.Absolute, out _))
                {
                    continue;
                }
                PdfDictionary annot = new PdfDictionary()
                    .Set("Type", "Annot")
                    .Set("Subtype", "Link")
                    .Set("Rect", new PdfArray(lx, tela.Altura - ly - lh, lx + lw, tela.Altura - ly))
                    .Set("Border", new PdfArray(0, 0, 0))
                    .Set("A", new PdfDictionary()
                        .Set("S", "URI")
                        .Set("URI", PdfString.FromText(url)));
                annots.Add(_b.Add(annot));
            }
            // The page dictionary is fetched back from the builder so Annots can be added after
            // the page was created.
            if (annots.Count > 0 && _b.Get(page) is PdfDictionary pd)
            {
                pd.Set("Annots", annots);
            }
        }

        progresso?.Report((92, "Incorporando as fontes…"));
        // This runs after every page is drawn, so all reserved font references exist before they
        // are filled.
        Fontes.Incorporar(_b, _fontesReservadas);

        PdfDictionary info = new PdfDictionary().Set("Producer", PdfString.FromText("EvvoTro Talvibex"));
        // Title and Author are written only when they are not blank.
        if (!string.IsNullOrWhiteSpace(doc.Titulo))
        {
            info.Set("Title", PdfString.FromText(doc.Titulo));
        }
        if (!string.IsNullOrWhiteSpace(doc.Autor))
        {
            info.Set("Author", PdfString.FromText(doc.Autor));
        }

        progresso?.Report((95, "Gravando o PDF…"));
        _b.Save(saida, new PdfSaveOptions { Info = info, CancellationToken = ct });
    }

    private PdfReference? ObterImagem(byte[] dados)
    {
        // Hashing the content means identical images, even in different places, are embedded once.
        string key = Convert.ToHexString(SHA1.HashData(dados));
        if (_imagens.TryGetValue(key, out PdfReference? r))
        {
            return r;
        }
        try
        {
            ImageFormatKind formato = ImageLoader.Detect(dados);
            // JPEGs comuns vão direto como DCTDecode (sem redecodificar/reencodar).
            if (formato == ImageFormatKind.Jpeg)
            {
                JpegInfo meta = JpegDecoder.ReadInfo(dados);
                // A JPEG is copied as is only if it needs no rotation, uses non-arithmetic coding
                // and has 8-bit samples. Any other JPEG is decoded.
                if (meta.ExifOrientation <= 1 && !meta.Arithmetic && meta.BitsPerSample == 8)
                {
                    return _imagens[key] = _b.AddJpegImage(dados).Reference;
                }
            }
            // Only the first frame of the loaded image is used.
            LoadedImage img = ImageLoader.Load(dados)[0];
            if (img.Mono is not null)
            {
                return _imagens[key] = _b.AddBitonalImage(ImageOps.ApplyOrientation(img.Mono, img.Orientation)).Reference;
            }
            Bitmap bmp = ImageOps.ApplyOrientation(img.Image, img.Orientation);
            // JPEG sources that had to be decoded are encoded again as JPEG; all other formats use
            // Flate.
            bool jpeg = formato == ImageFormatKind.Jpeg;
            return _imagens[key] = _b.AddImage(bmp, jpeg ? ImageEncoding.Jpeg : ImageEncoding.Flate, 90).Reference;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            if (!_avisoImagem)
            {
                _avisoImagem = true;
                Avisos.Add("Uma ou mais imagens estão num formato não suportado (ex.: EMF/WMF) e foram substituídas por um quadro vazio.");
            }
            return _imagens[key] = null;
        }
    }

    public void DesenharImagem(ContextoDesenho ctx, ImagemInline img, double x, double y, double l, double a)
    {
        // A zero or negative size draws nothing and does not even load the image.
        if (l <= 0 || a <= 0)
        {
            return;
        }

        PdfReference? r = ObterImagem(img.Dados);
        if (r is null)
        {
            ctx.Tela.Contorno(x, y, l, a, new Linha(0.5, new Cor(190, 190, 190), EstiloLinha.Simples));
            return;
        }
        // The resource name comes from the object number, so every use of a cached image shares
        // one name.
        ctx.Tela.Imagem("Im" + r.Number, r, x, y, l, a);
    }

    /// <summary>Desenha objetos flutuantes (ancorados numa página) na página.</summary>
    public void DesenharFlutuantes(ContextoDesenho ctx, List<Flutuante> lista, double xColuna, double yParagrafo)
    {
        Tela tela = ctx.Tela;
        foreach (Flutuante f in lista)
        {
            // referências horizontais
            double refX, largRef;
            // Any reference other than Pagina is treated as the margin area.
            if (f.RefX == ReferenciaHorizontal.Pagina)
            {
                refX = 0; largRef = ctx.LarguraPagina;
            }
            else
            {
                refX = ctx.MargemEsquerda;
                largRef = ctx.LarguraPagina - ctx.MargemEsquerda - ctx.MargemDireita;
            }
            // "outside" and "inside" map to right and left regardless of the page. Any other value
            // uses X as an offset. For example, a margin of 72, a page width of 612, an object
            // width of 100 and center give 72 + (468 - 100) / 2 = 256.
            double x = f.AlinhamentoX switch
            {
                "center" => refX + (largRef - f.Largura) / 2,
                "right" or "outside" => refX + largRef - f.Largura,
                "left" or "inside" => refX,
                _ => refX + f.X
            };
            // referências verticais
            double refY, altRef;
            switch (f.RefY)
            {
                case ReferenciaVertical.Pagina: refY = 0; altRef = ctx.AlturaPagina; break;
                case ReferenciaVertical.Margem: refY = ctx.MargemSuperior; altRef = ctx.AlturaPagina - ctx.MargemSuperior - ctx.MargemInferior; break;
                // Relative to the paragraph, altRef is 0, so center gives yParagrafo - Altura / 2
                // and bottom gives yParagrafo - Altura.
                default: refY = yParagrafo; altRef = 0; break;
            }
            double y = f.AlinhamentoY switch
            {
                "center" => refY + (altRef - f.Altura) / 2,
                "bottom" or "outside" => refY + altRef - f.Altura,
                "top" or "inside" => refY,
                _ => refY + f.Y
            };

            // The layer is saved and restored after the object. Objects behind text use layer 0
            // and all others use layer 2.
            int camada = tela.Camada;
            tela.Camada = f.AtrasDoTexto ? 0 : 2;
            if (f.Preenchimento is { } cor)
            {
                tela.Retangulo(x, y, f.Largura, f.Altura, cor);
            }
            if (f.Imagem is { Length: > 0 })
            {
                DesenharImagem(ctx, new ImagemInline { Dados = f.Imagem }, x, y, f.Largura, f.Altura);
            }
            if (f.Conteudo is { Count: > 0 } conteudo)
            {
                // Content is inset 7.2 on each side (14.4 in total) and 3.6 from the top, with a
                // minimum width of 10. Passing true makes page breaks inside it ignored.
                List<Caixa> caixas = ComporBlocos(conteudo, Math.Max(10, f.Largura - 14.4), true);
                double yy = y + 3.6;
                foreach (Caixa cx in caixas)
                {
                    cx.Desenhar(ctx, x + 7.2, yy);
                    yy += cx.Altura;
                }
            }
            // The outline is drawn last, so it sits above the fill, the image and the text.
            if (f.Contorno.Visivel)
            {
                tela.Contorno(x, y, f.Largura, f.Altura, f.Contorno);
            }
            tela.Camada = camada;
        }
    }

}

// ---------------- itens de linha do compositor ----------------

internal abstract class ItemLinha
{
    /// <summary>
    /// This is the common base of everything a LinhaTexto holds in Itens.
    /// </summary>
    public double X;
    public double Largura;
}

internal sealed class ItemTexto : ItemLinha
{
    public required Segmento Seg;
    public required PropsTexto Props;
    public required EstiloFonte Estilo;
    public double Tamanho;
    public double DeslocamentoBase;
    public bool EhEspaco;
    public double Espacamento;
    public double Extra;
}

internal sealed class ItemImagem : ItemLinha
{
    public required ImagemInline Imagem;
    public double AlturaImg;
}

internal sealed class ItemTab : ItemLinha
{
    public char Preenchimento;
    public required PropsTexto Props;
    public required EstiloFonte Estilo;
}

internal sealed class ItemCampo : ItemLinha
{
    public required Campo Campo;
    public required EstiloFonte Estilo;
    public double Tamanho;
}

internal sealed class LinhaTexto
{
    public double Ascendente;
    public double Descendente;
    public double Altura;
    public double Base;
    public double XInicio;
    public double LarguraDisponivel;
    public bool TerminaComQuebraManual;
    public bool Ultima;
    public bool Justificada;
    /// <summary>
    /// The list is created once per line and is readonly; its contents are still filled in place.
    /// </summary>
    public readonly List<ItemLinha> Itens = [];
}

internal sealed class Token
{
    public enum Tipo { Texto, Espaco, Tab, Quebra, QuebraPagina, Imagem, Campo }

    public Tipo T;
    public string Texto = "";
    public PropsTexto Props = new();
    public EstiloFonte? Estilo;
    public List<Segmento>? Segmentos;
    public double Largura;
    public double Tamanho;
    public double DeslocamentoBase;
    public ImagemInline? Imagem;
    public Campo? Campo;
    public bool QuebraDepois;
}
