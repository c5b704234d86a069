/*
 * Groups the textures of one material with a tint color. A set can be read from an element whose
 * diffuse child is required and whose normal, specular and illumination children are optional, or
 * built directly from values. Enumerating it yields only the textures that are present, in
 * diffuse, normal, smoothness, illumination order, so callers can check or load every file without
 * null tests.
 */
using System.Collections;
using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives;

namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    using BelnoFen.GameEngine.Common.Xml.Validation;

    public class XmlTexturesSetResource : IEnumerable
    {
        [XmlAllowNullValue]
        public readonly XmlColor Color;

        public readonly XmlTextureResource TextureDiffuse;

        [XmlAllowNullValue]
        public readonly XmlTextureResource TextureIllumination;

        [XmlAllowNullValue]
        public readonly XmlTextureResource TextureNormal;

        [XmlAllowNullValue]
        public readonly XmlTextureResource TextureSmoothness;

        public XmlTexturesSetResource(XElementWrapper el)
        {
            this.TextureDiffuse = el.Element("diffuse")
                                    .ToXmlTexture();
            // An absent optional child passes null through ToXmlTextureWithDefault, so the field
            // stays null.
            this.TextureNormal = el.Element("normal")
                                   .ToXmlTextureWithDefault(null);
            // The smoothness texture is read from the specular child.
            this.TextureSmoothness = el.Element("specular")
                                       .ToXmlTextureWithDefault(null);
            this.TextureIllumination = el.Element("illumination")
                                         .ToXmlTextureWithDefault(null);
            // A missing color defaults to opaque white, with all four components at 1.
            this.Color = el.Element("color")
                           .ToXmlColorWithDefault(new XmlColor(1f, 1f, 1f, 1f));
        }

        /// <summary>
        /// Stores the arguments as given with no checks, so a null diffuse is possible here, and
        /// the enumerator then skips it.
        /// </summary>
        public XmlTexturesSetResource(
            XmlColor color,
            XmlTextureResource textureDiffuse,
            XmlTextureResource textureIllumination,
            XmlTextureResource textureNormal,
            XmlTextureResource textureSmoothness)
        {
            this.Color = color;
            this.TextureDiffuse = textureDiffuse;
            this.TextureIllumination = textureIllumination;
            this.TextureNormal = textureNormal;
            this.TextureSmoothness = textureSmoothness;
        }

        /// <summary>
        /// Non-generic enumerator, so items come out as object and need a cast to
        /// XmlTextureResource.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (this.TextureDiffuse != null)
            {
                yield return this.TextureDiffuse;
            }

            if (this.TextureNormal != null)
            {
                yield return this.TextureNormal;
            }

            if (this.TextureSmoothness != null)
            {
                yield return this.TextureSmoothness;
            }

            if (this.TextureIllumination != null)
            {
                yield return this.TextureIllumination;
            }
        }

        public override string ToString()
        {
            return string.Format(
                "TextureDiffuse: {0}, TextureIllumination: {1}, TextureNormal: {2}, "
                + "TextureSmoothness: {3}",
                this.TextureDiffuse,
                this.TextureIllumination,
                this.TextureNormal,
                this.TextureSmoothness);
        }
    }
}
