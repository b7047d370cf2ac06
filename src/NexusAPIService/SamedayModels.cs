/*
 * Immutable, generic carriers for JSON bodies: each type takes all its values through its
 * constructor and exposes each one as a get-only property. The type of each value is left open as
 * a type parameter, so the caller chooses it. One class can therefore carry strings, numbers, raw
 * DataRow values or another of these models, which then serializes as a nested object.
 * Emag.GenerareAWBAsync builds a LegalEntityDocument this way and serializes it with JsonConvert.
 */
namespace NexusAPIService
{
    // Request bodies and the archived document that Sameday.cs builds. Newtonsoft.Json writes
    // each read-only property under its own name.

    public class Holder<T>
    {
        /// <summary>
        /// Holds a single value under the key jwtContent. For example, new
        /// Holder&lt;string&gt;("x") serializes as {"jwtContent":"x"}.
        /// </summary>
        public Holder(T jwtContent) { this.jwtContent = jwtContent; }

        public T jwtContent { get; }
    }

    public class IdHolder<T>
    {
        /// <summary>
        /// Same shape as Holder, with the key idServiciu.
        /// </summary>
        public IdHolder(T idServiciu) { this.idServiciu = idServiciu; }

        public T idServiciu { get; }
    }

    public class NameHolder<T>
    {
        /// <summary>
        /// Same shape again, with the key referinta.
        /// </summary>
        public NameHolder(T referinta) { this.referinta = referinta; }

        public T referinta { get; }
    }

    /// <summary>
    /// With no members, Newtonsoft.Json writes an instance as an empty object, {}.
    /// </summary>
    public class EmptyMarker
    {
    }

    public class AddressInfo<TNumeLivrare, TPersContLivrare, TParcelId, TTara, TLocalitate>
    {
        /// <summary>
        /// Arguments map to properties by position. Swapping two arguments of the same type still
        /// compiles, and it swaps their values in the JSON.
        /// </summary>
        public AddressInfo(TNumeLivrare numeLivrare, TPersContLivrare persContLivrare, TParcelId parcelId, TTara tara, TLocalitate localitate)
        {
            this.numeLivrare = numeLivrare;
            this.persContLivrare = persContLivrare;
            this.parcelId = parcelId;
            this.tara = tara;
            this.localitate = localitate;
        }

        public TNumeLivrare numeLivrare { get; }
        public TPersContLivrare persContLivrare { get; }
        public TParcelId parcelId { get; }
        public TTara tara { get; }
        public TLocalitate localitate { get; }
    }

    /// <summary>
    /// Under default settings, keys keep the exact casing of the property names, such as jsClientID
    /// and jNContainer. This holds unless the serializer is given a naming strategy.
    /// </summary>
    public class CustomerAddress<TJsClientID, TJCodComanda, TJContainer, TJContainerType, TJPacketId, TJNClientID, TJNContainer>
    {
        public CustomerAddress(TJsClientID jsClientID, TJCodComanda jCodComanda, TJContainer jContainer, TJContainerType jContainerType, TJPacketId jPacketId, TJNClientID jNClientID, TJNContainer jNContainer)
        {
            this.jsClientID = jsClientID;
            this.jCodComanda = jCodComanda;
            this.jContainer = jContainer;
            this.jContainerType = jContainerType;
            this.jPacketId = jPacketId;
            this.jNClientID = jNClientID;
            this.jNContainer = jNContainer;
        }

        public TJsClientID jsClientID { get; }
        public TJCodComanda jCodComanda { get; }
        public TJContainer jContainer { get; }
        public TJContainerType jContainerType { get; }
        public TJPacketId jPacketId { get; }
        public TJNClientID jNClientID { get; }
        public TJNContainer jNContainer { get; }
    }

    public class ShipmentDetails<TIdPunctLivr, TAdresaLivrare, TClient, TProductTypeRest, TPackageType, TNrColet, TGreutate, TLivrateIesire, TDescriereLivrare, TJshopID, TFixedTime>
    {
        /// <summary>
        /// Eleven positional values. When adresaLivrare or client is given another of these models,
        /// it serializes as a nested object inside this one.
        /// </summary>
        public ShipmentDetails(TIdPunctLivr idPunctLivr, TAdresaLivrare adresaLivrare, TClient client, TProductTypeRest productTypeRest, TPackageType packageType, TNrColet nrColet, TGreutate greutate, TLivrateIesire livrateIesire, TDescriereLivrare descriereLivrare, TJshopID jshopID, TFixedTime fixedTime)
        {
            this.idPunctLivr = idPunctLivr;
            this.adresaLivrare = adresaLivrare;
            this.client = client;
            this.productTypeRest = productTypeRest;
            this.packageType = packageType;
            this.nrColet = nrColet;
            this.greutate = greutate;
            this.livrateIesire = livrateIesire;
            this.descriereLivrare = descriereLivrare;
            this.jshopID = jshopID;
            this.fixedTime = fixedTime;
        }

        public TIdPunctLivr idPunctLivr { get; }
        public TAdresaLivrare adresaLivrare { get; }
        public TClient client { get; }
        public TProductTypeRest productTypeRest { get; }
        public TPackageType packageType { get; }
        public TNrColet nrColet { get; }
        public TGreutate greutate { get; }
        public TLivrateIesire livrateIesire { get; }
        public TDescriereLivrare descriereLivrare { get; }
        public TJshopID jshopID { get; }
        public TFixedTime fixedTime { get; }
    }

    /// <summary>
    /// The document sent to the archive procedure, in the shape FanCourier.cs sends it.
    /// </summary>
    public class LegalEntityDocument<TMethod, TTiten, TPozn, TIdN, TCaleLocal, TDenumire, TExtensie, TNrnote, TIduser, TData, TContinutDocument>
    {
        /// <summary>
        /// As GenerareAWBAsync fills it, method is the procedure name, and titen, pozn and id_n are
        /// the record keys. cale_local is the file name, denumire a label, extensie the extension
        /// and continut_document the PDF. Under Newtonsoft.Json's default settings, a byte[]
        /// continut_document is written as a Base64 string and a DateTime data in ISO 8601 form.
        /// </summary>
        public LegalEntityDocument(TMethod method, TTiten titen, TPozn pozn, TIdN id_n, TCaleLocal cale_local, TDenumire denumire, TExtensie extensie, TNrnote nrnote, TIduser iduser, TData data, TContinutDocument continut_document)
        {
            this.method = method;
            this.titen = titen;
            this.pozn = pozn;
            this.id_n = id_n;
            this.cale_local = cale_local;
            this.denumire = denumire;
            this.extensie = extensie;
            this.nrnote = nrnote;
            this.iduser = iduser;
            this.data = data;
            this.continut_document = continut_document;
        }

        public TMethod method { get; }
        public TTiten titen { get; }
        public TPozn pozn { get; }
        public TIdN id_n { get; }
        public TCaleLocal cale_local { get; }
        public TDenumire denumire { get; }
        public TExtensie extensie { get; }
        public TNrnote nrnote { get; }
        public TIduser iduser { get; }
        public TData data { get; }
        public TContinutDocument continut_document { get; }
    }
}
