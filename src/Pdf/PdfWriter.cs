using System.Buffers.Binary;

namespace Talvibex.Core.Pdf;

/// <summary>Writes a <see cref="PdfDocument" /> back to PDF.</summary>
public static class PdfWriter
{
	/// <summary>Write to a file, safely. See <see cref="GravacaoSegura.Gravar" />.</summary>
	public static void Rewrite(PdfDocument doc, string path, PdfSaveOptions? options = null)
	{
		// The lambda writes only to the temporary stream, so a failure inside Rewrite leaves the
		// destination file untouched.
		GravacaoSegura.Gravar(path, fs => Rewrite(doc, fs, options));
	}

	/// <summary>
	/// Serialize a (typically repaired) document fully back into <paramref name="output" />, resolving every reference.
	/// </summary>
	public static void Rewrite(PdfDocument doc, System.IO.Stream output, PdfSaveOptions? options = null)
	{
		var opts = options ?? new PdfSaveOptions();
		var b = new PdfBuilder();
		ImportContext ctx = b.Contexto(doc, regrasDePagina: false);

		// Pre-allocate the new page-tree root so pages can point at it before it is filled.
		PdfReference newPages = b.Reserve();
		// Pages must point at their parent before the root dictionary exists, so the root's
		// reference is reserved first and filled in after the pages.
		ctx.NovaRaizPaginas = newPages;
		ctx.NosArvore = doc.PageTreeNodeNumbers();

		System.Collections.Generic.IReadOnlyList<PdfPage> pages = doc.Pages;
		var pageRefs = new System.Collections.Generic.List<PdfReference>(pages.Count);
		foreach (PdfPage p in pages) {
			PdfReference pr = b.Reserve();
			pageRefs.Add(pr);
			// Old page object numbers are mapped to the new page references, so other objects that
			// point at a page resolve to its rewritten copy. If a number is already mapped, the
			// first mapping is kept.
			if (p.Reference != null && !ctx.Map.ContainsKey(p.Reference.Number))
				ctx.Map[p.Reference.Number] = pr;
		}

		// Catalog: import the original's dictionary and repoint /Pages at the new root,
		// falling back to a synthesized catalog only when there is no usable Root.
		PdfObject rootRaw = doc.Trailer["Root"];
		// The result is only treated as the catalog when CopiarRaiz returns a reference that
		// resolves to a dictionary. Otherwise a minimal catalog is built.
		var catalogRef = b.CopiarRaiz(ctx, rootRaw) as PdfReference;
		PdfDictionary? catalog = null;
		if (catalogRef != null && b.Get(catalogRef) is PdfDictionary rc) {
			catalog = rc; // already copied by CopiarRaiz
		} else {
			catalog = new PdfDictionary().Set("Type", PdfName.Catalog);
			catalogRef = b.Add(catalog);
		}
		// This overwrites whatever /Pages the imported catalog carried, so it always points at the
		// rebuilt tree.
		catalog.Set("Pages", newPages);

		// Write the (possibly edited) page dictionaries first so they reference fully-resolved resources.
		for (int i = 0; i < pages.Count; i++) {
			// Nothing reaches the output until WriteAll, so cancelling here leaves the stream
			// unwritten.
			opts.CancellationToken.ThrowIfCancellationRequested();
			b.Set(pageRefs[i], b.CopiarPaginaRegravada(ctx, pages[i], newPages));
		}

		b.Set(newPages, new PdfDictionary()
			.Set("Type", PdfName.Pages)
			.Set("Kids", new PdfArray(pageRefs))
			.Set("Count", pageRefs.Count));

		// Info: copy the source's document-information dictionary and reference it from the trailer.
		// A caller-supplied dictionary wins, replacing the source's.
		PdfReference? infoRef = null;
		// The source Info is only looked up when the caller supplied none.
		PdfObject? srcInfo = opts.Info == null ? doc.Trailer["Info"] : null;
		if (opts.Info != null)
			infoRef = b.Add(opts.Info);
		else if (srcInfo != null) {
			PdfObject ic = b.CopiarRaiz(ctx, srcInfo);
			// A direct dictionary is added as its own object, because the trailer references Info
			// indirectly.
			if (ic is PdfReference ir) infoRef = ir;
			else if (ic is PdfDictionary id) infoRef = b.Add(id);
		}

		// Persist the document identity: the first string of the source's ID is reused,
		// so it survives a save/reopen round trip rather than being regenerated.
		byte[] docId = System.Array.Empty<byte>();
		var idArr = doc.Resolve(doc.Trailer["ID"]) as PdfArray;
		// An ID that is missing, empty or not a string leaves docId empty.
		if (idArr != null && idArr.Count > 0 && doc.Resolve(idArr[0]) is PdfString idp && idp.Value.Length > 0)
			docId = idp.Value;

		// Version header: never lower than the document's version.
		string callerVersion = opts.Version;
		// The comparison is ordinal, so "1.7" beats "1.4". This holds for single-digit version
		// parts.
		if (string.CompareOrdinal(doc.Version, callerVersion) > 0)
			opts.Version = doc.Version;

		// The options object is changed only for this call. The finally block restores the
		// caller's version even when writing throws.
		try {
			PdfFileWriter.WriteAll(output, b.Objetos, catalogRef, infoRef, docId, opts);
		} finally {
			opts.Version = callerVersion;
		}
	}
}

/// <summary>Safe file writing: write to a temporary file and only then replace the destination.</summary>
internal static class GravacaoSegura
{
	/// <summary>
	/// Writes to <paramref name="path" /> safely: writes to a temporary file with a unique name
	/// and only replaces the destination after writing, flushing and closing with no error.
	/// If anything fails, the temporary file is removed and the original destination is left intact.
	/// Raw I/O errors are translated into <see cref="PdfException" /> with a clear message.
	/// </summary>
	/// <param name="path">Destination file.</param>
	/// <param name="escrever">
	/// Callback that must write ALL of the content (it only receives the temporary stream); the
	/// replacement of the destination happens <b>after</b> it returns — that is, only if writing succeeded.
	/// </param>
	public static void Gravar(string path, System.Action<System.IO.Stream> escrever)
	{
		string nome = System.IO.Path.GetFileName(path);
		string? dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
		// unique: avoids a collision between two simultaneous writes and an orphan left by another process
		string tmp = path + ".talvibex-" + System.Environment.ProcessId + "-"
			+ System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
		try {
			if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
			// FileShare.None keeps other processes from reading the partial file while it is being
			// written.
			using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write,
				System.IO.FileShare.None, 64 * 1024)) {
				escrever(fs);
			}
			// destination replacement only after a successful write: either the file is left intact
			// (if something failed above) or it is fully replaced here.
			System.IO.File.Move(tmp, path, overwrite: true);
		} catch (System.IO.DirectoryNotFoundException ex) {
			// DirectoryNotFoundException derives from IOException, so this handler has to come
			// before the IOException one.
			TentarApagar(tmp);
			throw new PdfException($"Pasta de destino não encontrada para '{nome}'.", ex);
		} catch (System.IO.IOException ex) {
			TentarApagar(tmp);
			throw new PdfException($"Não foi possível gravar '{nome}': o arquivo pode estar aberto em outro programa ou o disco está cheio.", ex);
		} catch (System.UnauthorizedAccessException ex) {
			TentarApagar(tmp);
			throw new PdfException($"Sem permissão para gravar '{nome}'.", ex);
		} catch {
			// exception from the callback itself: still removes the partial and re-throws
			// so the caller sees the original exception, without leaving a temporary file behind.
			TentarApagar(tmp);
			// A bare throw keeps the callback's original exception and stack trace.
			throw;
		}
	}

	/// <summary>Best-effort removal of a temporary file; never throws.</summary>
	public static void TentarApagar(string f)
	{
		// Only I/O and permission errors are swallowed, so cleanup cannot hide the exception that
		// triggered it.
		try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); }
		catch (System.IO.IOException) { /* best effort */ }
		catch (System.UnauthorizedAccessException) { /* best effort */ }
	}
}
