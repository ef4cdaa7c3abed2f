/*
 * Holds a status, a message and Commande1 items in a plain list, with no load or save helpers.
 */
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class RetourLCommandes2
    {
        public string statut { get; set; }
        public string message { get; set; }

        public List<Commande1> liste_commandes { get; set; }
    }
}
