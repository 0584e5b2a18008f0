/*
 * Keeps preview state for one Rhino document: a list of items, each pairing an object id with its
 * plane, bounds, texture mapping, transform, attributes and flags, and a display conduit holding
 * frame-and-length segments.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Analysis;

internal sealed class PreviewTool
{
    internal const int SchemaVersion = 1;

    private readonly RhinoDoc document;

    private readonly List<PreviewItem> items;

    private readonly PreviewConduit conduit;

    private bool disposed;

    private sealed class PreviewItem
    {
        public Guid ObjectId;

        public Plane WorkPlane;

        public BoundingBox Bounds;

        public TextureMapping Mapping;

        public Transform Transformation;

        public ObjectAttributes Attributes;

        public bool IsVisible;

        public bool IsSelected;
    }

    private sealed class PreviewConduit : DisplayConduit
    {
        private readonly uint documentSerialNumber;

        public List<PreviewSegment> Segments;
    }

    /// <summary>
    /// A value type, so a segment read from the conduit's list is a copy; changing its fields
    /// leaves the stored element unchanged.
    /// </summary>
    private struct PreviewSegment
    {
        public Plane Frame;

        public double Length;
    }
}
