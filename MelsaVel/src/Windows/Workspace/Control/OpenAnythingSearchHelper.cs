/*
 * Finds database objects and saved favorite queries whose names match a keyword. Search scores
 * every table, function, sequence and database, and each schema when the current database has
 * schemas. It then adds favorite queries collected recursively from the favorite groups. Each
 * score is written onto the item object itself, so it holds the value from the latest search. Only
 * positive scores are kept, sorted highest first and capped at 20 entries.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public static class OpenAnythingSearchHelper
    {
        public static List<object> Search(DatabaseService databaseSv, string keyword)
        {
            // With no current database the method returns an empty list before any collection is
            // read, so favorite queries are not searched either.
            if (databaseSv.database == null)
            {
                return new List<object>();
            }
            List<object> sqlItems = new List<object>();
            foreach (SQLItem item in databaseSv.Tables)
            {
                item.Score = StringScore.ScoreSharp.score(item.Name, keyword, 0);
                if (item.Score > 0)
                {
                    sqlItems.Add(item);
                }
            }
            foreach (SQLItem item in databaseSv.Functions)
            {
                item.Score = StringScore.ScoreSharp.score(item.Name, keyword, 0);
                if (item.Score > 0)
                {
                    sqlItems.Add(item);
                }
            }
            foreach (SQLItem item in databaseSv.Sequences)
            {
                item.Score = StringScore.ScoreSharp.score(item.Name, keyword, 0);
                if (item.Score > 0)
                {
                    sqlItems.Add(item);
                }
            }
            foreach (SQLDatabase item in databaseSv.Databases)
            {
                item.Score = StringScore.ScoreSharp.score(item.Name, keyword, 0);
                if (item.Score > 0)
                {
                    sqlItems.Add(item);
                }
            }
            if (databaseSv.database.HasSchema)
            {
                // Each schema entry is wrapped in a new SQLSchema, so its score lands on that
                // fresh object rather than on anything the service holds.
                foreach (SQLSchema item in from o in databaseSv.Schemas
                                           select new SQLSchema(o))
                {
                    item.Score = StringScore.ScoreSharp.score(item.Name, keyword, 0);
                    if (item.Score > 0)
                    {
                        sqlItems.Add(item);
                    }
                }
            }
            sqlItems.AddRange(GetQueriesSource(keyword));
            // The cast chain reads Score from whichever type the entry is, and anything else sorts
            // as 0. LINQ ordering is stable, so tied scores keep insertion order: tables,
            // functions, sequences, databases, schemas, then queries.
            sqlItems = (from o in sqlItems
                        orderby (o as SQLItem)?.Score ?? (o as SQLDatabase)?.Score ?? (o as SQLSchema)?.Score ?? (o as Query)?.Score ?? 0.0 descending
                        select o).ToList();
            // For example, 35 matches are cut to the 20 highest scores.
            if (sqlItems.Count > 20)
            {
                sqlItems = sqlItems.Take(20).ToList();
            }
            return sqlItems;
        }

        private static List<Query> GetQueriesSource(string keyword)
        {
            List<Query> list = new List<Query>();
            foreach (FavoriteSection favoriteGroup in AppDelegate.FavoriteGroups)
            {
                list.AddRange(GetQueriesInGroup(favoriteGroup, keyword));
            }
            return list;
        }

        private static List<Query> GetQueriesInGroup(FavoriteSection group, string keyword)
        {
            List<Query> list = new List<Query>();
            // Walks members depth-first: queries are scored in place, nested sections recurse, and
            // any other member is skipped.
            foreach (object member in group.Members)
            {
                if (member is Query query)
                {
                    query.Score = StringScore.ScoreSharp.score(query.Name, keyword, 0);
                    if (query.Score > 0)
                    {
                        list.Add(query);
                    }
                }
                else if (member is FavoriteSection group2)
                {
                    list.AddRange(GetQueriesInGroup(group2, keyword));
                }
            }
            return list;
        }
    }
}
