/*
 * Drives the static StarCatalog through its scope protocol: Begin opens a scope for a source and
 * technique, Add records stars, and Complete publishes or discards the batch, leaving a reason in
 * Failure. The catalog is process-wide, so every test starts from Reset and covers one rule of
 * publishing, nesting or staleness.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class StarCatalogTests
{
	private readonly object _source = new(), _technique = new();

	/// <summary>
	/// xUnit builds a new instance for each test, so this clears catalog state left by any earlier
	/// test.
	/// </summary>
	public StarCatalogTests() => StarCatalog.Reset();

	private bool Publish(OpticalVector direction, uint rgb, object? technique = null)
	{
		// Begin's result is nullable; the helper assumes a scope is granted and publishes a
		// one-star batch at scale 1.
		var scope = StarCatalog.Begin(_source, technique ?? _technique);
		scope!.Add(direction, 1, rgb);
		return StarCatalog.Complete(scope, true);
	}

	[Fact]
	public void ZeroDirection_DiscardsBatch()
	{
		Assert.True(Publish(new OpticalVector(0, 0, 2), 1));
		var scope = StarCatalog.Begin(_source, _technique)!;
		scope.Add(new OpticalVector(1, 0, 0), 1, 2);
		scope.Add(OpticalVector.Zero, 1, 3);
		// One zero-length direction rejects the whole batch, including the valid star added before
		// it, while the earlier publish is kept.
		Assert.False(StarCatalog.Complete(scope, true));
		var kept = Assert.Single(StarCatalog.Snapshot(_technique)!);
		Assert.Equal(1u, kept.PackedRgb);
		// The star was published with direction (0, 0, 2) and reads back with Z = 1, so stored
		// directions are normalised.
		Assert.Equal(1.0, kept.Direction.Z);
		Assert.Contains("invalid record", StarCatalog.Failure);
		Assert.Null(StarCatalog.Current);
	}

	[Fact]
	public void AbortedLoader_DiscardsBatch()
	{
		var scope = StarCatalog.Begin(_source, _technique)!;
		scope.Add(new OpticalVector(1, 0, 0), 1, 2);
		Assert.False(StarCatalog.Complete(scope, false));
		Assert.Null(StarCatalog.Snapshot(_technique));
		Assert.Contains("aborted", StarCatalog.Failure);
	}

	[Fact]
	public void OutOfOrderScope_StaysOpenUntilInnermost()
	{
		var outer = StarCatalog.Begin(_source, _technique);
		var inner = StarCatalog.Begin(new object(), _technique);
		// Completing the outer scope while the inner one is open fails without closing it; both
		// still publish afterwards when completed inner first.
		Assert.False(StarCatalog.Complete(outer, true));
		Assert.Contains("out-of-order", StarCatalog.Failure);
		Assert.True(StarCatalog.Complete(inner, true));
		Assert.True(StarCatalog.Complete(outer, true));
	}

	[Fact]
	public void ScopeFromBeforeReset_IsDiscardedForGood()
	{
		var scope = StarCatalog.Begin(_source, _technique);
		StarCatalog.Reset();
		Assert.False(StarCatalog.Complete(scope, true));
		Assert.Contains("stale", StarCatalog.Failure);
		Assert.False(StarCatalog.Complete(scope, true));
		Assert.Null(StarCatalog.Snapshot(_technique));
	}

	[Fact]
	public void Publish_ReplacesSourceAndNewTechniqueDropsOld()
	{
		int revision = StarCatalog.Revision;
		Assert.True(Publish(new OpticalVector(1, 0, 0), 1));
		Assert.True(Publish(new OpticalVector(1, 0, 0), 2));
		Assert.Equal(2u, Assert.Single(StarCatalog.Snapshot(_technique)!).PackedRgb);
		Assert.Equal(revision + 2, StarCatalog.Revision);
		var other = new object();
		Assert.True(Publish(new OpticalVector(0, 1, 0), 3, other));
		Assert.Null(StarCatalog.Snapshot(_technique));
		Assert.Equal(3u, Assert.Single(StarCatalog.Snapshot(other)!).PackedRgb);
	}

	[Fact]
	public void ResetOnAnotherThread_DiscardsInnermostScope()
	{
		var scope = StarCatalog.Begin(_source, _technique);
		var other = new Thread(StarCatalog.Reset);
		other.Start();
		other.Join();
		Assert.False(StarCatalog.Complete(scope, true));
		Assert.Contains("stale", StarCatalog.Failure);
		Assert.Null(StarCatalog.Snapshot(_technique));
	}

	[Fact]
	public void Snapshot_KeepsFirstPublishOrderOfSources()
	{
		Assert.True(Publish(new OpticalVector(1, 0, 0), 1));
		var other = StarCatalog.Begin(new object(), _technique)!;
		other.Add(new OpticalVector(0, 1, 0), 1, 2);
		Assert.True(StarCatalog.Complete(other, true));
		Assert.True(Publish(new OpticalVector(1, 0, 0), 3));
		// _source keeps first place even though it published last, and its republished colour 3
		// replaces colour 1.
		Assert.Equal([3u, 2u], StarCatalog.Snapshot(_technique)!.Select(entry => entry.PackedRgb));
	}
}
