/*
 * Writes a small binary mesh file that is broken in one named way and checks that
 * TrollArt.MeshObject throws InvalidDataException when it reads it.
 */
using System;
using System.IO;
using Solrenia.SilverTrolls;
using UnityEngine;
using Xunit;

namespace SilverTrolls.Tests;

[Collection("Host")]
public sealed class ArtTests
{
    [Theory]
    [InlineData("header")]
    [InlineData("size")]
    [InlineData("indices")]
    [InlineData("trailing")]
    public void LoadRejectsAMalformedMeshFile(string fault)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "bad.mesh"))))
        {
            // Each case breaks one thing: a wrong header word, only two vertices of eight floats
            // while index 2 is still written, an index count of 4 with three indices following, or
            // an extra int after the end.
            var vertices = fault == "size" ? 2 : 3;
            writer.Write(fault == "header" ? 0x12345678U : 0x324D5453U);
            writer.Write(vertices);
            writer.Write(1);
            for (var value = 0; value < vertices * 8; value++) writer.Write((float)value);
            // Selector 3 is the vanilla stonewall.
            writer.Write(3);
            writer.Write(fault == "indices" ? 4 : 3);
            foreach (var index in new[] { 0, 1, 2 }) writer.Write(index);
            if (fault == "trailing") writer.Write(0);
        }
        var art = new TrollArt(folder);
        Assert.Throws<InvalidDataException>(() => art.MeshObject("bad", new GameObject("Parent").transform, Vector3.zero, Quaternion.identity, Vector3.one));
    }
}
