/*
 * Keeps the local copy of agents, each with a name and an image, in step with the server and with
 * offline edits. It uses the same ModifiedAt and DeletedAt marks as AddressService: offline writes
 * stamp them, and online writes clear the marks or remove the row. Server data comes as a delta
 * through DeltaApply or as a full list in SetAgents. Lookups hide soft-deleted rows, except
 * GetAgent.
 */
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObriZa.LocalStorage
{
    public class AgentService
    {
        /// <summary>
        /// Name and Image are refreshed on an existing agent. An online save means the server holds
        /// this state, so it is no longer pending; DeletedAt stays as it was.
        /// </summary>
        public static void UpdateAgent(Agent agent, bool isOffline = false)
        {
            using var db = LocalDb.Lease();

            var exist = db.Agents?.FirstOrDefault(a => a.Id == agent.Id);

            if (exist != null)
            {
                exist.Name = agent.Name;
                exist.Image = agent.Image;
            }
            else
            {
                exist = new AgentLocal { Id = agent.Id, Name = agent.Name, Image = agent.Image };
                db.Add(exist);
            }

            exist.ModifiedAt = isOffline ? DateTime.UtcNow : null;
            db.SaveChanges();
        }

        /// <summary>
        /// Offline, only DeletedAt is stamped on the loaded row. Unlike DeleteAddress, SaveChanges
        /// runs even when the id is unknown, and then it writes nothing.
        /// </summary>
        public static void DeleteAgent(string agentId, bool isOffline = false)
        {
            using var db = LocalDb.Lease();

            var existing = db.Agents?.FirstOrDefault(a => a.Id == agentId);
            if (existing != null)
            {
                if (isOffline)
                {
                    existing.DeletedAt = DateTime.UtcNow;
                }
                else
                {
                    db.Remove(existing);
                }
            }
            db.SaveChanges();
        }

        /// <summary>
        /// Loads every local agent, not only the ids in the delta. No follow-up step runs after the
        /// merge.
        /// </summary>
        public static void ApplyDelta(List<Agent> changed, List<string> deletedIds)
        {
            using var perf = PerfMetrics.Measure("local.agent.applydelta");

            using var db = LocalDb.Lease();

            var localEntities = db.Agents.ToList();

            DeltaApply.Apply(
                db,
                localEntities,
                changed,
                deletedIds,
                l => l.Id,
                r => r.Id,
                l => l.ModifiedAt != null || l.DeletedAt != null,
                (l, r) => {
                    l.Name = r.Name;
                    l.Image = r.Image;
                },
                r => new AgentLocal { Id = r.Id, Name = r.Name, Image = r.Image });
        }

        public static void SetAgents(List<Agent> agents)
        {
            using var perfTotal = PerfMetrics.Measure("local.agent.setall.total");
            PerfMetrics.Observe("local.agent.setall.incoming.count", agents?.Count ?? 0);

            using var db = LocalDb.Lease();
            var existingEntities = db.Agents.ToList();

            // This query is lazy and is evaluated once, when RemoveRange enumerates it before the
            // loop. Each local row scans the whole incoming list. A row soft-deleted offline with
            // no pending edit is removed too.
            var toDelete = existingEntities.Where(p => p.ModifiedAt == null && !agents.Any(a => a.Id == p.Id));
            db.RemoveRange(toDelete);

            foreach (var agent in agents)
            {
                var existing = existingEntities.FirstOrDefault(a => a.Id == agent.Id);
                // Skips any existing row with a pending edit or delete. For an agent with no local
                // row, both conditional accesses give null, so it falls through to the insert.
                if (existing?.ModifiedAt != null || existing?.DeletedAt != null)
                    continue;

                if (existing != null)
                {
                    existing.Name = agent.Name;
                    existing.Image = agent.Image;
                    existing.ModifiedAt = null;
                    existing.DeletedAt = null;
                    db.Update(existing);
                }
                else
                {
                    var entity = new AgentLocal { Id = agent.Id, Name = agent.Name, Image = agent.Image };
                    db.Add(entity);
                }
            }
            db.SaveChanges();
        }

        public static List<Agent> GetAllAgents()
        {
            using var db = LocalDb.Lease();
            return db.Agents
                     .Where(p => p.DeletedAt == null)
                     .Select(p => new Agent(p))
                     .ToList();
        }

        /// <summary>
        /// Returns the stored row, soft-deleted or not, or null for an unknown id. Unlike
        /// GetAllAgents, no DeletedAt filter is applied.
        /// </summary>
        public static Agent GetAgent(string agentId)
        {
            using var db = LocalDb.Lease();
            return db.Agents.FirstOrDefault(a => a.Id == agentId);
        }

        public static List<Agent> GetAllModifiedAgents()
        {
            using var db = LocalDb.Lease();
            return db.Agents
                     .Where(p => p.ModifiedAt != null)
                     .Select(p => new Agent(p))
                     .ToList();
        }

        public static List<string> GetAllDeletedAgentIds()
        {
            using var db = LocalDb.Lease();
            return db.Agents
                     .Where(p => p.DeletedAt != null)
                     .Select(p => p.Id)
                     .ToList();
        }
    }
}
