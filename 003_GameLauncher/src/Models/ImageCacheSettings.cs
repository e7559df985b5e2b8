/*
 * Serializable cache of image URLs with their downloaded bytes; the constructor starts the list
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace GameLauncher.Models;

[Serializable]
public class ImageCacheEntry
{
    public string Url { get; set; }
    
    public byte[] Bytes { get; set; }
}

[Serializable]
public class ImageCacheSettings
{
    public List<ImageCacheEntry> ImageCache { get; set; }
    
    public ImageCacheSettings()
    {
        ImageCache = new List<ImageCacheEntry>();
    }
}
