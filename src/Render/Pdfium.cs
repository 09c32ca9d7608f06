using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Talvibex.Core.Render;

/// <summary>Localizador e carregador da biblioteca nativa PDFium (motor de render).
/// A DLL vem na própria pasta do programa (<c>native/pdfium/&lt;rid&gt;/</c>),
/// com fallback para as pastas <c>native</c> acima dela (desenvolvimento).</summary>
public static class Pdfium
{
  /// <summary>
  /// Shared by every class that calls PDFium; all native calls take this lock because the engine
  /// must not be entered from two threads.
  /// </summary>
  internal static readonly object Trava = new();
  private static bool _iniciado;
  private static string _erroCarga;

  static Pdfium()
  {
    // O resolver abaixo procura na pasta do programa e nos projetos do desenvolvimento;
    // se não achar, fica a busca padrão do runtime.
    try { NativeLibrary.SetDllImportResolver(typeof(Pdfium).Assembly, Resolver); }
    catch (InvalidOperationException) { /* assembly já registrado — tudo bem */ }
  }

  /// <summary>Resolve "pdfium": tenta os caminhos conhecidos explicitamente, devolve
  /// Zero para deixar o carregador padrão tentar.</summary>
  private static nint Resolver(string nome, Assembly asm, DllImportSearchPath? caminho)
  {
    // Any other native library name falls through to the runtime's default search.
    if (nome != "pdfium") return nint.Zero;
    foreach (var c in Candidatos())
      if (File.Exists(c) && NativeLibrary.TryLoad(c, out var h))
        return h;
    return nint.Zero;
  }

  /// <summary>Identificador da plataforma atual (pasta onde ficam as bibliotecas).</summary>
  public static string Rid()
  {
    // Any architecture other than Arm64, including 32-bit x86, maps to the x64 folder.
    var arq = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
    if (OperatingSystem.IsWindows()) return "win-" + arq;
    if (OperatingSystem.IsMacOS()) return "mac-" + arq;
    return "linux-" + arq;
  }

  private static string NomeArquivo()
    => OperatingSystem.IsWindows() ? "pdfium.dll"
     : OperatingSystem.IsMacOS() ? "libpdfium.dylib" : "libpdfium.so";

  /// <summary>Onde procurar, por ordem de prioridade (instalação em uso primeiro).</summary>
  private static IEnumerable<string> Candidatos()
  {
    var baseDir = AppContext.BaseDirectory;
    var nome = NomeArquivo();

    // 1. Ao lado do executável — caminho normal da instalação (tudo numa pasta só).
    yield return Path.Combine(baseDir, nome);
    yield return Path.Combine(baseDir, "native", nome);
    yield return Path.Combine(baseDir, "native", "pdfium", Rid(), nome);

    // 2. Desenvolvimento: sobe a árvore procurando os projetos com a native/.
    var dir = new DirectoryInfo(baseDir);
    // Climbs at most seven parent folders, stopping early at the file system root.
    for (var i = 0; i < 7 && dir is not null; i++, dir = dir.Parent)
      yield return Path.Combine(dir.FullName, "native", "pdfium", Rid(), nome);
  }

  /// <summary>Carrega e inicia a biblioteca (uma vez). Lança InvalidOperationException
  /// com mensagem amigável se não encontrar o arquivo nativo.</summary>
  public static void Garantir()
  {
    // Read outside the lock on purpose as a fast path; the flag is checked again under the lock
    // before initialising.
    if (_iniciado) return;
    lock (Trava)
    {
      if (_iniciado) return;
      // Once loading has failed, later calls rethrow the same message instead of retrying the
      // native load.
      if (_erroCarga is not null) throw new InvalidOperationException(_erroCarga);
      try
      {
        PdfiumNativo.FPDF_InitLibrary();
        _iniciado = true;
      }
      catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
      {
        _erroCarga = "O motor de renderização (PDFium) não foi encontrado na pasta do programa. "
                   + "Reinstale o EvvoTro Talvibex. Detalhe: " + ex.Message;
        throw new InvalidOperationException(_erroCarga, ex);
      }
    }
  }

  /// <summary>True quando o motor está disponível (sem lançar). Para a UI mostrar aviso.</summary>
  public static bool Disponivel(out string mensagem)
  {
    // Any exception from loading becomes a false result with its message, so the UI never sees a
    // throw.
    try { Garantir(); mensagem = "PDFium carregado (" + Rid() + ")"; return true; }
    catch (Exception ex) { mensagem = ex.Message; return false; }
  }
}
