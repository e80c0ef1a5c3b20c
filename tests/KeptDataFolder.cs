/*
 * Gives a test an empty data folder: the constructor moves any existing folder aside, and Dispose
 * deletes what the test wrote and restores it.
 */
using System;
using System.IO;
using SolteVan;
using Xunit;

/// <summary>Moves the program's data folder aside for a test and puts it back afterwards.</summary>
public sealed class KeptDataFolder : IDisposable
{
    private readonly string aside = Const.DataDir + ".test-aside";

    public KeptDataFolder()
    {
        // A leftover aside folder is removed first, since the move would fail onto an existing
        // folder.
        if (Directory.Exists(aside)) Directory.Delete(aside, true);
        if (Directory.Exists(Const.DataDir)) Directory.Move(Const.DataDir, aside);
    }

    public void Dispose()
    {
        if (Directory.Exists(Const.DataDir)) Directory.Delete(Const.DataDir, true);
        if (Directory.Exists(aside)) Directory.Move(aside, Const.DataDir);
    }
}

/// <summary>
/// These tests share one folder on disk, so they run one at a time.
/// </summary>
[CollectionDefinition("data folder", DisableParallelization = true)]
public class DataFolderCollection { }
