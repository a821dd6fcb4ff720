/*
 * Holds the ordered list of schema changes that MelnoVelDatabase.Migrate applies to a database
 * file. Migrate reads the highest version recorded in schema_migrations and takes every entry here
 * with a higher Version. It sorts them by Version and runs each script in its own transaction,
 * together with the insert of its schema_migrations row, so both are committed at once. A script
 * that throws leaves its transaction uncommitted, so its version is not recorded and it is tried
 * again on the next call, while earlier migrations stay applied. Editing the SQL of an entry
 * already applied to a file changes nothing for that file, since only higher versions run.
 */
using System.Collections.Generic;

namespace MelnoVel.Core.Data;

/// <summary>Schéma et migrations versionnées. Obligatoire dès l'origine du projet.</summary>
internal static class Migrations
{
    /// <summary>
    /// Version is both the sort key and the primary key of schema_migrations, so if two entries
    /// share a number, the second insert fails and that migration rolls back. Name is stored in
    /// schema_migrations.name and appears in the strings Migrate returns, such as "v5 — Débriefs de
    /// tournois". Sql is a whole script of several statements, passed in one Db.Execute call inside
    /// the migration's transaction.
    /// </summary>
    public sealed record Migration(int Version, string Name, string Sql);

    /// <summary>
    /// Array order does not matter because Migrate sorts by Version, but a new entry needs a number
    /// above every applied one: a file at version 13 would never run an entry numbered 9 that is
    /// added later. A file at version 7 gets versions 8 through 13, in six transactions with six
    /// returned strings. Version 2 adds triggers that abort card_observations inserts with a zone
    /// outside HERO, BOARD and SHOWDOWN, or with a null or out-of-range confidence. It also seeds
    /// 17 permission rows for platform 1. Version 3 crosses 9 feature codes with 3 contexts, giving
    /// 27 rows for platform 2.
    /// </summary>
    public static readonly IReadOnlyList<Migration> All = new[]
    {
        new Migration(1, "Schéma initial (cahier des charges 4.1)", """
            CREATE TABLE platforms (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL UNIQUE,
                enabled INTEGER NOT NULL DEFAULT 0
            );
            CREATE TABLE feature_permissions (
                id INTEGER PRIMARY KEY,
                platform_id INTEGER NOT NULL,
                feature_code TEXT NOT NULL,
                context TEXT NOT NULL,
                allowed INTEGER NOT NULL DEFAULT 0,
                verified_at TEXT,
                source_url TEXT,
                FOREIGN KEY(platform_id) REFERENCES platforms(id),
                UNIQUE(platform_id, feature_code, context)
            );
            CREATE TABLE sessions (
                id INTEGER PRIMARY KEY,
                platform_id INTEGER NOT NULL,
                started_at TEXT NOT NULL,
                ended_at TEXT,
                FOREIGN KEY(platform_id) REFERENCES platforms(id)
            );
            CREATE TABLE poker_tables (
                id INTEGER PRIMARY KEY,
                session_id INTEGER NOT NULL,
                table_reference TEXT,
                table_name TEXT,
                detected_at TEXT,
                FOREIGN KEY(session_id) REFERENCES sessions(id)
            );
            CREATE TABLE players (
                id INTEGER PRIMARY KEY,
                platform_id INTEGER NOT NULL,
                local_identifier TEXT NOT NULL,
                nickname TEXT,
                first_seen TEXT,
                last_seen TEXT,
                UNIQUE(platform_id, local_identifier),
                FOREIGN KEY(platform_id) REFERENCES platforms(id)
            );
            CREATE TABLE hands (
                id INTEGER PRIMARY KEY,
                table_id INTEGER NOT NULL,
                hand_reference TEXT,
                started_at TEXT,
                ended_at TEXT,
                street TEXT,
                pot_amount REAL,
                data_confidence REAL,
                FOREIGN KEY(table_id) REFERENCES poker_tables(id)
            );
            CREATE TABLE hand_players (
                id INTEGER PRIMARY KEY,
                hand_id INTEGER NOT NULL,
                player_id INTEGER NOT NULL,
                seat INTEGER,
                position TEXT,
                starting_stack REAL,
                FOREIGN KEY(hand_id) REFERENCES hands(id),
                FOREIGN KEY(player_id) REFERENCES players(id)
            );
            CREATE TABLE actions (
                id INTEGER PRIMARY KEY,
                hand_id INTEGER NOT NULL,
                player_id INTEGER NOT NULL,
                street TEXT NOT NULL,
                action_type TEXT NOT NULL,
                amount REAL,
                sequence_number INTEGER NOT NULL,
                observed_at TEXT,
                confidence REAL,
                FOREIGN KEY(hand_id) REFERENCES hands(id),
                FOREIGN KEY(player_id) REFERENCES players(id)
            );
            CREATE TABLE card_observations (
                id INTEGER PRIMARY KEY,
                hand_id INTEGER NOT NULL,
                player_id INTEGER,
                card_code TEXT NOT NULL,
                card_zone TEXT NOT NULL,
                confidence REAL,
                FOREIGN KEY(hand_id) REFERENCES hands(id),
                FOREIGN KEY(player_id) REFERENCES players(id)
            );
            CREATE TABLE observations (
                id INTEGER PRIMARY KEY,
                hand_id INTEGER NOT NULL,
                observation_type TEXT NOT NULL,
                observed_value TEXT,
                confidence REAL,
                created_at TEXT
            );
            CREATE TABLE player_statistics (
                id INTEGER PRIMARY KEY,
                player_id INTEGER NOT NULL,
                sample_size INTEGER NOT NULL DEFAULT 0,
                vpip REAL,
                pfr REAL,
                three_bet REAL,
                aggression_factor REAL,
                wtsd REAL,
                updated_at TEXT,
                FOREIGN KEY(player_id) REFERENCES players(id)
            );
            CREATE TABLE player_profiles (
                id INTEGER PRIMARY KEY,
                player_id INTEGER NOT NULL,
                profile_version INTEGER NOT NULL,
                profile_json TEXT NOT NULL,
                reliability REAL,
                updated_at TEXT,
                FOREIGN KEY(player_id) REFERENCES players(id)
            );
            CREATE TABLE solver_analyses (
                id INTEGER PRIMARY KEY,
                hand_id INTEGER,
                analysis_type TEXT NOT NULL,
                assumptions_json TEXT,
                result_json TEXT,
                engine_version TEXT,
                created_at TEXT,
                FOREIGN KEY(hand_id) REFERENCES hands(id)
            );
            CREATE TABLE model_versions (
                id INTEGER PRIMARY KEY,
                model_name TEXT NOT NULL,
                version TEXT NOT NULL,
                model_hash TEXT,
                installed_at TEXT
            );
            CREATE INDEX idx_hands_table ON hands(table_id, started_at);
            CREATE INDEX idx_actions_hand ON actions(hand_id, sequence_number);
            CREATE INDEX idx_players_platform ON players(platform_id, local_identifier);
            """),
        new Migration(2, "Statistiques complètes, intégrité et plateforme de test", """
            ALTER TABLE player_statistics ADD COLUMN fold_to_three_bet REAL;
            ALTER TABLE player_statistics ADD COLUMN fold_to_cbet REAL;
            ALTER TABLE player_statistics ADD COLUMN stats_json TEXT;
            CREATE UNIQUE INDEX idx_player_statistics_player ON player_statistics(player_id);
            CREATE INDEX idx_hand_players_hand ON hand_players(hand_id);
            CREATE INDEX idx_hand_players_player ON hand_players(player_id);
            CREATE INDEX idx_actions_player ON actions(player_id);
            CREATE INDEX idx_card_obs_hand ON card_observations(hand_id);
            CREATE INDEX idx_observations_hand ON observations(hand_id);
            CREATE INDEX idx_tables_session ON poker_tables(session_id);

            -- Exigence 4.1 : les cartes cachées des adversaires ne sont jamais enregistrées.
            CREATE TRIGGER trg_card_zone_guard BEFORE INSERT ON card_observations
            WHEN NEW.card_zone NOT IN ('HERO', 'BOARD', 'SHOWDOWN')
            BEGIN
                SELECT RAISE(ABORT, 'Zone de carte interdite : seules HERO, BOARD et SHOWDOWN sont admises');
            END;
            CREATE TRIGGER trg_card_confidence_guard BEFORE INSERT ON card_observations
            WHEN NEW.confidence IS NULL OR NEW.confidence < 0 OR NEW.confidence > 1
            BEGIN
                SELECT RAISE(ABORT, 'Confiance de carte invalide');
            END;

            -- Plateforme de test interne : capture et collecte autorisées, aucune aide en direct.
            INSERT INTO platforms(id, name, enabled) VALUES (1, 'Environnement de test / hors-ligne', 1);
            INSERT INTO feature_permissions(platform_id, feature_code, context, allowed, verified_at, source_url) VALUES
                (1, 'SCREEN_CAPTURE', 'LIVE', 1, datetime('now'), 'interne:environnement-de-test'),
                (1, 'VISION_RECOGNITION', 'LIVE', 1, datetime('now'), 'interne:environnement-de-test'),
                (1, 'HAND_RECORDING', 'LIVE', 1, datetime('now'), 'interne:environnement-de-test'),
                (1, 'OPPONENT_STATS_COLLECTION', 'LIVE', 1, datetime('now'), 'interne:environnement-de-test'),
                (1, 'OPPONENT_STATS_DISPLAY', 'LIVE', 0, NULL, NULL),
                (1, 'EQUITY_CALCULATOR', 'LIVE', 0, NULL, NULL),
                (1, 'GTO_ANALYSIS', 'LIVE', 0, NULL, NULL),
                (1, 'STRATEGY_ADVICE', 'LIVE', 0, NULL, NULL),
                (1, 'OPPONENT_STATS_DISPLAY', 'STUDY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'EQUITY_CALCULATOR', 'STUDY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'GTO_ANALYSIS', 'STUDY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'STRATEGY_ADVICE', 'STUDY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'REPLAY_ANALYSIS', 'REPLAY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'EQUITY_CALCULATOR', 'REPLAY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'GTO_ANALYSIS', 'REPLAY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'OPPONENT_STATS_DISPLAY', 'REPLAY', 1, datetime('now'), 'interne:hors-partie'),
                (1, 'STRATEGY_ADVICE', 'REPLAY', 1, datetime('now'), 'interne:hors-partie');
            """),
        new Migration(3, "Plateforme de l'entraîneur (adversaires virtuels)", """
            -- Adversaires virtuels : aucune personne réelle n'est concernée, toutes les aides sont autorisées.
            INSERT INTO platforms(id, name, enabled) VALUES (2, 'Entraîneur (adversaires virtuels)', 1);
            INSERT INTO feature_permissions(platform_id, feature_code, context, allowed, verified_at, source_url)
            SELECT 2, f.code, c.ctx, 1, datetime('now'), 'interne:entraineur-adversaires-virtuels'
            FROM (SELECT 'SCREEN_CAPTURE' AS code UNION ALL SELECT 'VISION_RECOGNITION' UNION ALL SELECT 'HAND_RECORDING'
                  UNION ALL SELECT 'OPPONENT_STATS_COLLECTION' UNION ALL SELECT 'OPPONENT_STATS_DISPLAY'
                  UNION ALL SELECT 'EQUITY_CALCULATOR' UNION ALL SELECT 'GTO_ANALYSIS' UNION ALL SELECT 'STRATEGY_ADVICE'
                  UNION ALL SELECT 'REPLAY_ANALYSIS') f
            CROSS JOIN (SELECT 'LIVE' AS ctx UNION ALL SELECT 'STUDY' UNION ALL SELECT 'REPLAY') c;
            """),
        new Migration(4, "MelnoVel : profil, compétences, exercices, programmes et mémoire pédagogique", """
            CREATE TABLE user_profiles (
                id INTEGER PRIMARY KEY,
                username TEXT NOT NULL,
                email TEXT,
                language TEXT NOT NULL DEFAULT 'fr',
                country TEXT,
                account_type TEXT NOT NULL DEFAULT 'individual',
                explanation_level TEXT NOT NULL DEFAULT 'auto',
                preferred_formats TEXT NOT NULL DEFAULT 'Cash,Mtt',
                objective TEXT,
                daily_minutes INTEGER NOT NULL DEFAULT 20,
                created_at TEXT NOT NULL,
                assessed_at TEXT
            );
            CREATE TABLE player_skills (
                user_id INTEGER NOT NULL,
                skill TEXT NOT NULL,
                rating REAL NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                updated_at TEXT NOT NULL,
                PRIMARY KEY (user_id, skill),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE TABLE exercise_attempts (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                situation_id TEXT NOT NULL,
                skill TEXT NOT NULL,
                format TEXT NOT NULL,
                difficulty INTEGER NOT NULL,
                mode TEXT NOT NULL,
                chosen TEXT NOT NULL,
                recommended TEXT NOT NULL,
                verdict TEXT NOT NULL,
                score REAL NOT NULL,
                ev_loss REAL,
                duration_ms INTEGER,
                rating_after REAL NOT NULL,
                source TEXT NOT NULL,
                created_at TEXT NOT NULL,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE INDEX idx_attempts_user_time ON exercise_attempts(user_id, created_at);
            CREATE INDEX idx_attempts_skill ON exercise_attempts(user_id, skill);
            CREATE TABLE training_programs (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                kind TEXT NOT NULL,
                period_start TEXT NOT NULL,
                created_at TEXT NOT NULL,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE TABLE training_program_items (
                id INTEGER PRIMARY KEY,
                program_id INTEGER NOT NULL,
                skill TEXT NOT NULL,
                format TEXT NOT NULL,
                difficulty INTEGER NOT NULL,
                target_count INTEGER NOT NULL,
                done_count INTEGER NOT NULL DEFAULT 0,
                reason TEXT NOT NULL,
                FOREIGN KEY(program_id) REFERENCES training_programs(id)
            );
            CREATE TABLE coach_memory (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                kind TEXT NOT NULL,
                content TEXT NOT NULL,
                created_at TEXT NOT NULL,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            INSERT INTO user_profiles(id, username, created_at) VALUES (1, 'Joueur', datetime('now'));
            """),
        new Migration(5, "Débriefs de tournois", """
            CREATE TABLE training_tournaments (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                source TEXT NOT NULL,
                started_at TEXT NOT NULL,
                ended_at TEXT NOT NULL,
                players INTEGER NOT NULL,
                finish_position INTEGER NOT NULL,
                hands INTEGER NOT NULL,
                score REAL NOT NULL,
                grade TEXT NOT NULL,
                debrief_json TEXT NOT NULL,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE INDEX idx_tournaments_user ON training_tournaments(user_id, ended_at);
            """),
        new Migration(6, "Dictionnaire : progression d'apprentissage du vocabulaire", """
            CREATE TABLE glossary_progress (
                user_id INTEGER NOT NULL,
                term TEXT NOT NULL,
                box INTEGER NOT NULL DEFAULT 0,
                reviews INTEGER NOT NULL DEFAULT 0,
                correct INTEGER NOT NULL DEFAULT 0,
                last_reviewed TEXT,
                due_at TEXT,
                PRIMARY KEY (user_id, term),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            """),
        new Migration(7, "Historique des séances, journal du vocabulaire et positionnement du joueur", """
            ALTER TABLE user_profiles ADD COLUMN self_level TEXT;
            CREATE TABLE training_sessions (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                kind TEXT NOT NULL,
                title TEXT NOT NULL,
                started_at TEXT NOT NULL,
                ended_at TEXT,
                items INTEGER NOT NULL DEFAULT 0,
                score REAL,
                report_json TEXT,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE INDEX idx_sessions_user ON training_sessions(user_id, started_at);
            ALTER TABLE exercise_attempts ADD COLUMN session_id INTEGER REFERENCES training_sessions(id);
            ALTER TABLE exercise_attempts ADD COLUMN fingerprint TEXT;
            CREATE INDEX idx_attempts_session ON exercise_attempts(session_id);
            CREATE TABLE glossary_reviews (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                session_id INTEGER REFERENCES training_sessions(id),
                term TEXT NOT NULL,
                mode TEXT NOT NULL,
                correct INTEGER NOT NULL,
                chosen TEXT,
                created_at TEXT NOT NULL,
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE INDEX idx_glossary_reviews ON glossary_reviews(user_id, created_at);
            CREATE INDEX idx_glossary_reviews_session ON glossary_reviews(session_id);
            -- Les exercices faits avant l'historique sont regroupés en séances (une par jour et par mode).
            INSERT INTO training_sessions(user_id, kind, title, started_at, ended_at, items, score)
                SELECT user_id, mode,
                       CASE mode WHEN 'assessment' THEN 'Évaluation initiale' WHEN 'program' THEN 'Programme du jour' ELSE 'Entraînement libre' END,
                       MIN(created_at), MAX(created_at), COUNT(*), AVG(score)
                FROM exercise_attempts GROUP BY user_id, mode, substr(created_at, 1, 10);
            UPDATE exercise_attempts SET session_id = (
                SELECT s.id FROM training_sessions s
                WHERE s.user_id = exercise_attempts.user_id AND s.kind = exercise_attempts.mode
                  AND substr(s.started_at, 1, 10) = substr(exercise_attempts.created_at, 1, 10));
            """),
        new Migration(8, "Grades de progression et leçons vues", """
            ALTER TABLE user_profiles ADD COLUMN rank TEXT;
            ALTER TABLE user_profiles ADD COLUMN rank_at TEXT;
            ALTER TABLE user_profiles ADD COLUMN lessons_seen TEXT;
            """),
        new Migration(9, "Badges et trophées", """
            CREATE TABLE achievements (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                code TEXT NOT NULL,
                earned_at TEXT NOT NULL,
                UNIQUE(user_id, code),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            """),
        new Migration(10, "Bilans de niveau, programmes sur plusieurs jours", """
            CREATE TABLE assessments (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                length TEXT NOT NULL,
                global REAL NOT NULL,
                style TEXT,
                skills_json TEXT NOT NULL,
                UNIQUE(user_id, created_at),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE TABLE training_courses (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                code TEXT NOT NULL,
                name TEXT NOT NULL,
                started_at TEXT NOT NULL,
                days_json TEXT NOT NULL,
                days_done INTEGER NOT NULL DEFAULT 0,
                intensive INTEGER NOT NULL DEFAULT 0,
                status TEXT NOT NULL DEFAULT 'active',
                ended_at TEXT,
                UNIQUE(user_id, started_at),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            ALTER TABLE training_programs ADD COLUMN course_day INTEGER;
            """),
        new Migration(11, "Examens de passage de grade", """
            CREATE TABLE rank_exams (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                rank TEXT NOT NULL,
                created_at TEXT NOT NULL,
                score REAL NOT NULL,
                majors INTEGER NOT NULL,
                questions INTEGER NOT NULL,
                passed INTEGER NOT NULL,
                UNIQUE(user_id, created_at),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            """),
        new Migration(12, "Préparation mentale : check-ins, sessions, profil de tilt", """
            CREATE TABLE mental_entries (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                kind TEXT NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                data_json TEXT NOT NULL,
                UNIQUE(user_id, kind, created_at),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            CREATE INDEX idx_mental_entries ON mental_entries(user_id, kind, created_at);
            """),
        new Migration(13, "Ranges : essais de construction", """
            CREATE TABLE range_drills (
                id INTEGER PRIMARY KEY,
                user_id INTEGER NOT NULL,
                spot TEXT NOT NULL,
                created_at TEXT NOT NULL,
                score INTEGER NOT NULL,
                missing INTEGER NOT NULL,
                extra INTEGER NOT NULL,
                UNIQUE(user_id, spot, created_at),
                FOREIGN KEY(user_id) REFERENCES user_profiles(id)
            );
            """),
    };
}
