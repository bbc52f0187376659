/*
 * Float rectangle read from configuration and passed with a page URL to ScrapSiteManager; the
 * parameterless constructor gives zero for every field.
 */
using System;

namespace TBotTimeManagment
{
    [Serializable]
    public class ImageCutRectangle
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public ImageCutRectangle(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public ImageCutRectangle()
        {
            X = 0f;
            Y = 0f;
            Width = 0f;
            Height = 0f;
        }
    }
}
