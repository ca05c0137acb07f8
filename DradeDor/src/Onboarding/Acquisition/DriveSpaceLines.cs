/*
 * The two free-space lines a drive is measured against: the minimum below which the work cannot be
 * kept there, and the comfortable room above which nothing will run short. WholeModelSet is the
 * pair for everything the setup brings (AcquisitionFootprint); a choice that brings less has its
 * own (WhatThisChoiceBrings).
 */
namespace DradeDor.Onboarding.Acquisition;

/// <summary>The minimum and the comfortable free space for a drive.</summary>
public sealed record DriveSpaceLines(long MinimumFreeBytes, long ComfortableFreeBytes)
{
    /// <summary>The lines for the whole model set: the runtime, the models and the working margin.</summary>
    public static DriveSpaceLines WholeModelSet { get; } =
        new(AcquisitionFootprint.MinimumFreeBytes, AcquisitionFootprint.RecommendedFreeBytes);

    /// <summary>Whether a comfortable line stands above the minimum at all.</summary>
    public bool HasComfortableLine => ComfortableFreeBytes > MinimumFreeBytes;
}
