using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Common.ParallelBulkUtils;

namespace Hi.Parallels;

class OrderedLineWriter : IDisposable
{
	private readonly FileStream fileStream;

	private readonly StreamWriter writer;

	private readonly ParallelBulkWriter<object> bulkWriter;

	/// <summary>
	/// Indices not yet received; a buffered line is released only once no smaller expected index is
	/// still pending.
	/// </summary>
	private readonly SortedSet<int> pendingIndices;

	private readonly SortedList<int, string> bufferedLines = new SortedList<int, string>();

	private bool disposed;

	FileStream GetFileStream()
	{
		return fileStream;
	}

	StreamWriter GetWriter()
	{
		return writer;
	}

	ParallelBulkWriter<object> GetBulkWriter()
	{
		return bulkWriter;
	}

	SortedSet<int> GetPendingIndices()
	{
		return pendingIndices;
	}

	SortedList<int, string> GetBufferedLines()
	{
		return bufferedLines;
	}

	public OrderedLineWriter(string filePath, IEnumerable<int> expectedIndices)
	{
		FileUtil.CreateWithDirectoryIfNotExisted(filePath);
		// FileMode.Create truncates an existing file, so no trailing bytes remain.
		fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
		writer = new StreamWriter(this.GetFileStream());
		// The bulk writer hands queued items to WriteLines in batches.
		bulkWriter = new ParallelBulkWriter<object>(WriteLines, 131072);
		pendingIndices = new SortedSet<int>(expectedIndices);
	}

	public void Add(int index, string line)
	{
		// Locking on pendingIndices serializes concurrent Add calls, so both collections change
		// together.
		using (Hi.Parallels.LockUtil.Lock(this.GetPendingIndices()))
		{
			this.GetPendingIndices().Remove(index);
			// SortedList.Add throws ArgumentException if the same index is added twice.
			this.GetBufferedLines().Add(index, line);
			KeyValuePair<int, string> keyValuePair = this.GetBufferedLines().First();
			// Releases buffered lines in index order while no pending index is smaller; with
			// expected {0,1,2}, Add(1) leaves pending {0,2} and writes nothing, then Add(0) writes
			// 0 and 1 and stops at the empty buffer.
			while (!this.GetPendingIndices().Any() || this.GetPendingIndices().First() > keyValuePair.Key)
			{
				this.GetBufferedLines().RemoveAt(0);
				this.GetBulkWriter().Enqueue(keyValuePair.Value);
				// Stops before First() would throw on an empty list.
				if (!this.GetBufferedLines().Any())
				{
					break;
				}
				keyValuePair = this.GetBufferedLines().First();
			}
		}
	}

	public void Wait()
	{
		this.GetBulkWriter().Wait();
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				// The bulk writer is disposed first because its WriteLines callback writes to the
				// StreamWriter disposed next.
				GetBulkWriter().Dispose();
				GetWriter().Dispose();
				this.GetFileStream().Dispose();
			}
			disposed = true;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

    void WriteLines(List<object> lines)
    {
	    foreach (object item in lines)
	    {
		    writer.WriteLine(item);
	    }
	    // Flushing after each batch pushes that batch through to the file stream.
	    writer.Flush();
    }
}
