/*
 * Writes text or byte files by filling a uniquely named temporary file beside the target, forcing
 * it to disk, then swapping it into place. The target then holds either its old or its new
 * content, and when a previous file existed it is kept as a .bak sibling. ReadAllTextSafe reads a
 * text file, and when it is missing, empty, blank or unreadable it returns the .bak content and
 * rewrites the target from it through WriteAllTextAtomic. The read and write methods serialize on
 * one process-wide lock, while CriarSnapshotDiario copies .json and .vault files into a per-day
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Vellaza.PDVServer.Security
{
    public static class AtomicFileWriter
    {
        /// <summary>
        /// One monitor shared by WriteAllTextAtomic, WriteAllBytesAtomic and ReadAllTextSafe, so
        /// within this process writes never interleave with each other or with a read-and-restore.
        /// Monitor locks are reentrant, which is what lets ReadAllTextSafe call WriteAllTextAtomic
        /// while already holding it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Grava textos de forma atômica e segura:
        /// 1. Grava conteúdo em um arquivo temporário físico (.tmp).
        /// 2. Efetua um WriteThrough com flush físico em disco.
        /// 3. Move o arquivo temporário sobre o arquivo de destino de forma atômica.
        /// </summary>
        public static void WriteAllTextAtomic(string filePath, string content)
        {
            lock (_lock)
            {
                string? dir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir!);
                }

                // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each call its own
                // temporary name, so a leftover from an earlier failed call never collides with
                // this one.
                string tempPath = $"{filePath}.tmp.{Guid.NewGuid():N}";
                // Fixed name: each replace of an existing file overwrites the previous .bak, so
                // only one prior generation is kept.
                string bakPath = filePath + ".bak";

                try
                {
                    // 1. Grava no arquivo temporário com flush físico imediato no disco
                    using (var fs = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 4096,
                        FileOptions.WriteThrough))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.Write(content);
                        sw.Flush();
                        // The StreamWriter flush above moves buffered characters into the
                        // FileStream; this flush then asks the OS to commit the data to the
                        // physical disk before the swap, so the rename never exposes bytes still
                        // sitting only in cache.
                        fs.Flush(flushToDisk: true); // Forçar o Windows a gravar fisicamente no disco
                    }

                    // 2. Move atomicamente (File.Replace se existir arquivo prévio para salvar backup)
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // File.Replace moves the current target to bakPath and puts the
                            // temporary file in its place in one operation; metadata errors such
                            // as attributes that cannot be carried over are ignored instead of
                            // failing the write.
                            File.Replace(tempPath, filePath, bakPath, ignoreMetadataErrors: true);
                        }
                        catch
                        {
                            // Fallback de segurança
                            File.Copy(filePath, bakPath, overwrite: true);
                            // Reached when File.Replace throws: the current file is copied to .bak
                            // first, so a backup exists before Move overwrites the target.
                            File.Move(tempPath, filePath, overwrite: true);
                        }
                    }
                    else
                    {
                        // No previous file, so no backup is made and the temporary file is just
                        // renamed into place.
                        File.Move(tempPath, filePath, overwrite: true);
                    }
                }
                finally
                {
                    // After a successful Replace or Move the temporary file is gone; it only
                    // remains if writing or swapping failed, and is removed here while the
                    // original exception keeps propagating. Delete errors are swallowed so they
                    // cannot mask that exception.
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Grava bytes binários (como .vault transacional) de forma atômica e segura no disco.
        /// </summary>
        public static void WriteAllBytesAtomic(string filePath, byte[] bytes)
        {
            // Same sequence and same lock as WriteAllTextAtomic, but the raw bytes are written
            // with no encoding layer, so a single FileStream flush to disk covers everything.
            lock (_lock)
            {
                string? dir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir!);
                }

                string tempPath = $"{filePath}.tmp.{Guid.NewGuid():N}";
                string bakPath = filePath + ".bak";

                try
                {
                    using (var fs = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 4096,
                        FileOptions.WriteThrough))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush(flushToDisk: true);
                    }

                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Replace(tempPath, filePath, bakPath, ignoreMetadataErrors: true);
                        }
                        catch
                        {
                            File.Copy(filePath, bakPath, overwrite: true);
                            File.Move(tempPath, filePath, overwrite: true);
                        }
                    }
                    else
                    {
                        File.Move(tempPath, filePath, overwrite: true);
                    }
                }
                finally
                {
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Lê os dados de um arquivo de forma completamente resiliente.
        /// Caso o arquivo esteja vazio (0 bytes) ou ausente, utiliza de forma transparente e automatizada o backup (.bak).
        /// </summary>
        public static string ReadAllTextSafe(string filePath)
        {
            // Held for the whole read so an atomic write cannot swap the file mid-read; each
            // restore path re-enters it through WriteAllTextAtomic.
            lock (_lock)
            {
                string bakPath = filePath + ".bak";

                if (File.Exists(filePath))
                {
                    try
                    {
                        FileInfo info = new FileInfo(filePath);
                        // A zero-length file counts as damaged. With a .bak present, its content
                        // is returned and written back to filePath; without one, an empty string
                        // is returned.
                        if (info.Length == 0)
                        {
                            // Arquivo existe mas está completamente vazio (0 bytes) - RECUPERAÇÃO AUTOMÁTICA
                            if (File.Exists(bakPath))
                            {
                                Console.WriteLine($"[RESILIÊNCIA] Arquivo {Path.GetFileName(filePath)} corrompido (0 bytes). Recuperando automaticamente do backup (.bak)...");
                                string bakContent = File.ReadAllText(bakPath, Encoding.UTF8);
                                
                                // Repara o arquivo original na máquina do cliente de forma atômica para a próxima leitura
                                WriteAllTextAtomic(filePath, bakContent);
                                return bakContent;
                            }
                            return string.Empty;
                        }

                        string content = File.ReadAllText(filePath, Encoding.UTF8);
                        // Catches files that have bytes but decode to only whitespace. Without a
                        // .bak, the blank content itself is returned.
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            if (File.Exists(bakPath))
                            {
                                Console.WriteLine($"[RESILIÊNCIA] Arquivo {Path.GetFileName(filePath)} em branco. Restaurando do backup (.bak)...");
                                string bakContent = File.ReadAllText(bakPath, Encoding.UTF8);
                                WriteAllTextAtomic(filePath, bakContent);
                                return bakContent;
                            }
                        }
                        return content;
                    }
                    catch (Exception ex)
                    {
                        // Any failure reading filePath (locked file, I/O or permission error)
                        // falls back to the .bak when it exists; otherwise the original exception
                        // is rethrown with its stack intact. An error while reading the .bak
                        // itself propagates.
                        if (File.Exists(bakPath))
                        {
                            Console.WriteLine($"[RESILIÊNCIA] Erro ao ler {Path.GetFileName(filePath)} ({ex.Message}). Restaurando automaticamente do backup (.bak)...");
                            string bakContent = File.ReadAllText(bakPath, Encoding.UTF8);
                            WriteAllTextAtomic(filePath, bakContent);
                            return bakContent;
                        }
                        throw;
                    }
                }
                else if (File.Exists(bakPath))
                {
                    // Target missing but .bak present: the backup content is returned and
                    // recreated as filePath, so the next read finds the target directly.
                    Console.WriteLine($"[RESILIÊNCIA] Arquivo {Path.GetFileName(filePath)} ausente. Restaurando do backup (.bak)...");
                    string bakContent = File.ReadAllText(bakPath, Encoding.UTF8);
                    WriteAllTextAtomic(filePath, bakContent);
                    return bakContent;
                }

                // Neither file exists, so callers get an empty string rather than an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Rotina de Snapshot Diário (Daily Rotating Snapshot):
        /// Copia silenciosamente os arquivos .json e .vault do diretório de dados para a pasta 
        /// data/backups/YYYY-MM-DD/, apenas aqueles que ainda não existem no snapshot do dia.
        /// </summary>
        public static void CriarSnapshotDiario(string dataDirectory)
        {
            // Every failure, from folder creation to a single copy, is caught and only logged, so
            // the caller never sees it. Files after the failing one are not copied in that run.
            try
            {
                if (!Directory.Exists(dataDirectory)) return;

                // Local date in yyyy-MM-dd form names the folder under backups, so calls on the
                // same local day share one folder.
                string hojeStr = DateTime.Now.ToString("yyyy-MM-dd");
                string backupDir = Path.Combine(dataDirectory, "backups", hojeStr);

                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                // GetFiles lists only the top level of dataDirectory, so the backups subfolder is
                // never scanned. The extension test ignores case, so ".JSON" also matches.
                var arquivosParaCopiar = Directory.GetFiles(dataDirectory, "*.*")
                    .Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".vault", StringComparison.OrdinalIgnoreCase));

                foreach (var arquivo in arquivosParaCopiar)
                {
                    string destino = Path.Combine(backupDir, Path.GetFileName(arquivo));
                    // Only files absent from today's folder are copied, so the first snapshot of
                    // the day wins. If config.json was copied in the morning, an afternoon call
                    // leaves that copy unchanged even if the source has changed.
                    if (!File.Exists(destino))
                    {
                        File.Copy(arquivo, destino, overwrite: true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[BACKUP] Aviso ao gerar snapshot diário: " + ex.Message);
            }
        }
    }
}
