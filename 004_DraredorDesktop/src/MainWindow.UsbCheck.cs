/*
 * Finds authorized USB volumes and copies a backup file onto them with SHA-256 verification.
 * UsbCheckAsync is one polling pass. It skips while a scan or copy is in progress or the server is
 * in an unsuitable state, reads the settings and mounted volumes, and trims its announcement state
 * to what is mounted. It then offers at most one authorized volume that has not been announced
 * yet. UsbCopyAsync writes to a uniquely named partial file while hashing it, then hashes what was
 * written. Under usbSettingsGate it checks that authorization remains, moves the file into place
 * and records the success in the settings.
 */
using System.Security.Cryptography;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    private async Task UsbCheckAsync()
    {
        // Reentrancy guard; usbScanning is reset in finally, so an early return or exception never
        // leaves it set.
        if (usbScanning || usbCopying || IsDisposed || server.Address is null || server.Training || server.IsNetworkClient)
            return;

        usbScanning = true;
        try
        {
            var settings = ReadUsbSettings();
            if (settings.Devices.Count == 0)
            {
                usbNotice?.Hide();
                return;
            }

            // Volumes are read off the UI thread, and the form may close during the await, hence
            // the IsDisposed recheck.
            var volumes = await Task.Run(UsbVolumes.Read);
            if (IsDisposed)
                return;

            var mounted = volumes.Select(item => item.Id).ToHashSet();
            // Dropping unmounted IDs means a device that is unplugged and plugged back in is
            // offered again.
            usbAnnounced.IntersectWith(mounted);
            usbVolumeRoots.Clear();
            foreach (var entry in volumes)
                usbVolumeRoots[entry.Id] = entry.Root;
            // The current offer is hidden once its volume is gone or its authorization was
            // removed.
            if (usbOffered is not null && (!mounted.Contains(usbOffered.Id) ||
                !settings.Devices.Any(item => item.Id == usbOffered.Id)))
                usbNotice?.Hide();
            // Nothing new is offered while a notice or an open settings window is showing.
            if ((usbNotice?.Visible == true) ||
                (usbSettingsWindow is { IsDisposed: false }))
                return;

            var volume = volumes.FirstOrDefault(item =>
                settings.Devices.Any(device => device.Id == item.Id) &&
                !usbAnnounced.Contains(item.Id));
            if (volume is null)
                return;

            // Marked before showing, so later passes skip this volume while it stays mounted.
            usbAnnounced.Add(volume.Id);
            ShowUsbOffer(volume);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            usbNotice?.Hide();
        }
        finally
        {
            usbScanning = false;
        }
    }

    private async Task<(string Name, bool Verified)> UsbCopyAsync(
        UsbVolume selected,
        FileInfo source,
        CancellationToken token,
        IProgress<(int Percent, string Status)> progress)
    {
        // Volumes are read again rather than trusting the passed-in one, so current path and free
        // space are used; a missing volume fails at once.
        var volume = UsbVolumes.Read().SingleOrDefault(item => item.Id == selected.Id) ??
            throw new IOException("La memoria se desconectó.");
        var destination = Path.Combine(volume.VolumePath, "Draredor", "Respaldos");
        var target = Path.Combine(destination, source.Name);
        // An existing file of the same name counts as the backup only if its hash equals the
        // source's; a mismatch fails instead of overwriting.
        if (File.Exists(target))
        {
            using var sourceCheck = new FileStream(source.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var destinationCheck = new FileStream(target, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var sourceHash = await SHA256.HashDataAsync(sourceCheck, token);
            var destinationHash = await SHA256.HashDataAsync(destinationCheck, token);
            if (!CryptographicOperations.FixedTimeEquals(sourceHash, destinationHash))
                throw new IOException("Ya existe un archivo diferente con ese nombre. No se sobrescribirá.");
            return (source.Name, true);
        }
        // Needs 16 MiB of headroom; e.g. a 100 MiB backup requires at least 116 MiB available.
        if (volume.Available < source.Length + 16L * 1024 * 1024)
            throw new IOException("La memoria no tiene espacio suficiente para este respaldo.");
        // uint.MaxValue is 4 GiB minus one byte, the largest file FAT32 can hold.
        if (volume.Format.Equals("FAT32", StringComparison.OrdinalIgnoreCase) &&
            source.Length >= uint.MaxValue)
            throw new IOException("El respaldo supera el tamaño de archivo permitido por esta memoria. Usa otra unidad compatible.");
        Directory.CreateDirectory(destination);
        // The random suffix keeps partial names from colliding, and CreateNew fails rather than
        // reuse an existing file.
        var temporal = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            byte[] expected;
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using var input = new FileStream(source.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using var output = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var buffer = new byte[1024 * 1024];
                long copied = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    hash.AppendData(buffer, 0, read);
                    copied += read;
                    // Copying covers 0–80%; e.g. 512 MiB of a 1 GiB file reports 40. Math.Max
                    // avoids dividing by zero for an empty source.
                    progress.Report(((int)(copied * 80 / Math.Max(1L, source.Length)),
                        $"Copiando el respaldo a {selected.Label}…"));
                }
                await output.FlushAsync(token);
                // Flush(true) asks the OS to push buffered data to the device before verification
                // reads it back.
                output.Flush(true);
                expected = hash.GetHashAndReset();
            }
            progress.Report((85, "Verificando la copia en la memoria…"));
            using (var check = new FileStream(temporal, FileMode.Open, FileAccess.Read, FileShare.Read,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Compares the bytes now on the device with the hash of the bytes that were
                // written.
                var actual = await SHA256.HashDataAsync(check, token);
                if (!CryptographicOperations.FixedTimeEquals(expected, actual))
                    throw new IOException("La copia no superó la verificación.");
            }
            token.ThrowIfCancellationRequested();
            if (!UsbVolumes.Read().Any(item => item.Id == selected.Id))
                throw new IOException("La memoria se desconectó antes de finalizar.");
            var verified = true;
            // The lock serializes this settings read-modify-write with other holders of
            // usbSettingsGate; the file is moved only if the device is still authorized.
            lock (usbSettingsGate)
            {
                var current = ReadUsbSettings();
                var authorized = current.Devices.SingleOrDefault(item => item.Id == selected.Id) ??
                    throw new IOException("Se retiró la autorización de esta memoria.");
                // With overwrite false, a target created in the meantime makes Move throw, and
                // finally removes the partial file.
                File.Move(temporal, target, false);
                authorized.LastSuccess = DateTimeOffset.UtcNow;
                authorized.LastFile = source.Name;
                // A failed settings write keeps the copy but reports Verified as false.
                try { Network.NetworkFiles.Write(UsbSettingsFile, current); }
                catch (IOException) { verified = false; }
                catch (UnauthorizedAccessException) { verified = false; }
            }
            progress.Report((100, "Copia verificada."));
            return (source.Name, verified);
        }
        finally
        {
            // Removes the partial file after failure or cancellation; after a successful move it
            // no longer exists. Delete errors are swallowed so they don't replace the original
            // exception.
            try { if (File.Exists(temporal)) File.Delete(temporal); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
