/*
 * Mirrors the product families and subfamilies of the invoicing system in the session store,
 * matched by their codes rather than by Id. The save methods look up the stored record with the
 * same code and copy its Id into the incoming object. They then update that record, or insert when
 * none exists, so callers can pass objects built from external data without knowing local Ids. The
 * delete methods remove every stored record with the matching code.
 */
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Cópia local das famílias e subfamílias de produtos do sistema de faturação, pelos seus códigos
    /// </summary>
    public class APIFamilias : API
    {
        public APIFamilias(string identCnn) : base(identCnn) { }

        public List<Familias> GetFamilias()
        {
            using (ISession session = DB.GetSession())
                return session.Query<Familias>().ToList();
        }

        public Familias SaveFamilia(Familias familia)
        {
            using (ISession session = DB.GetSession())
            {
                // A family is identified by its Familia code; the Id carried by the argument is
                // ignored.
                var guardada = session.Query<Familias>().FirstOrDefault(x => x.Familia == familia.Familia);
                // Id is overwritten: with the stored Id when a match exists, so Update targets
                // that record, or with 0 for a new one.
                familia.Id = guardada == null ? 0 : guardada.Id;
                if (guardada == null) session.Insert(familia);
                else session.Update(familia);
            }
            return familia;
        }

        public void ApagaFamilia(Familias familia)
        {
            using (ISession session = DB.GetSession())
            {
                // Removes every record with this code, so any duplicates with the same code go
                // too.
                foreach (var f in session.Query<Familias>().Where(x => x.Familia == familia.Familia))
                    session.DeleteById<Familias>(f.Id);
            }
        }

        public List<SubFamilias> GetSubFamilias()
        {
            using (ISession session = DB.GetSession())
                return session.Query<SubFamilias>().ToList();
        }

        /// <summary>
        /// Only the subfamilies belonging to the given family code.
        /// </summary>
        public List<SubFamilias> GetSubFamilias(string familia)
        {
            using (ISession session = DB.GetSession())
                return session.Query<SubFamilias>().Where(x => x.Familia == familia).ToList();
        }

        public SubFamilias SaveSubFamilia(SubFamilias subFamilia)
        {
            using (ISession session = DB.GetSession())
            {
                // A subfamily is identified by the pair of family and subfamily codes, so the same
                // subfamily code may appear under different families.
                var guardada = session.Query<SubFamilias>().FirstOrDefault(x => x.Familia == subFamilia.Familia && x.SubFamilia == subFamilia.SubFamilia);
                subFamilia.Id = guardada == null ? 0 : guardada.Id;
                if (guardada == null) session.Insert(subFamilia);
                else session.Update(subFamilia);
            }
            return subFamilia;
        }

        public void ApagaSubFamilia(SubFamilias subFamilia)
        {
            using (ISession session = DB.GetSession())
            {
                // Deletes by the same code pair that SaveSubFamilia matches on.
                foreach (var s in session.Query<SubFamilias>().Where(x => x.Familia == subFamilia.Familia && x.SubFamilia == subFamilia.SubFamilia))
                    session.DeleteById<SubFamilias>(s.Id);
            }
        }
    }
}
