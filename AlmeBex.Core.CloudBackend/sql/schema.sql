-- The cloud database of AlmeBex in its plainest working form, for a PostgreSQL of its own
-- (.ci/db loads it into an empty database). One table for every [Table] row class, with the
-- columns its [Column]/[PrimaryKey] attributes name; the RPC functions the app calls; and an
-- auth schema that holds the accounts of the local sign-in service, with auth.uid() read from
-- the request claims that the client sets at the start of each transaction.
-- Text-coded enums are stored as text; RawJsonString columns as jsonb.

CREATE SCHEMA IF NOT EXISTS auth;

-- ---------------------------------------------------------------- auth

CREATE TABLE auth.users (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    email text NOT NULL UNIQUE,
    encrypted_password text,
    email_confirmed_at timestamptz,
    otp text,
    otp_sent_at timestamptz,
    raw_user_meta_data jsonb NOT NULL DEFAULT '{}',
    last_sign_in_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz
);

CREATE TABLE auth.refresh_tokens (
    token text PRIMARY KEY,
    user_id uuid NOT NULL REFERENCES auth.users ON DELETE CASCADE,
    revoked boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE FUNCTION auth.uid() RETURNS uuid LANGUAGE sql STABLE AS $$
    SELECT nullif(current_setting('request.jwt.claims', true)::jsonb ->> 'sub', '')::uuid
$$;

CREATE FUNCTION auth.email() RETURNS text LANGUAGE sql STABLE AS $$
    SELECT email FROM auth.users WHERE id = auth.uid()
$$;

-- ---------------------------------------------------------------- people and families

CREATE TABLE families (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    name text,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE users (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    auth_user_id uuid,
    display_name text,
    username text,
    role text,
    birth_date date,
    avatar_url text,
    created_at timestamptz DEFAULT now(),
    updated_at timestamptz DEFAULT now(),
    removed_at timestamptz,
    purge_after timestamptz,
    is_app_admin boolean DEFAULT false,
    device_cap_exempt boolean DEFAULT false,
    composition_language text,
    composition_prompt_language text,
    current_school_level text,
    school_year_start_month integer
);
CREATE INDEX ON users (auth_user_id);

-- The signed-in account's live profile rows (a parent may hold one in several families).
CREATE FUNCTION current_profile_ids() RETURNS SETOF uuid LANGUAGE sql STABLE AS $$
    SELECT id FROM users WHERE auth_user_id = auth.uid() AND removed_at IS NULL
$$;

CREATE FUNCTION current_profile() RETURNS users LANGUAGE sql STABLE AS $$
    SELECT * FROM users WHERE auth_user_id = auth.uid() AND removed_at IS NULL ORDER BY created_at LIMIT 1
$$;

CREATE TABLE family_settings (
    family_id uuid PRIMARY KEY,
    analytics_consent boolean NOT NULL DEFAULT false,
    analytics_consent_at timestamptz,
    analytics_consent_by uuid,
    hide_other_parent_names boolean NOT NULL DEFAULT false,
    reminders_enabled boolean NOT NULL DEFAULT false,
    reminder_local_hour integer NOT NULL DEFAULT 19,
    reminder_local_minute integer NOT NULL DEFAULT 0,
    streak_nudges_enabled boolean NOT NULL DEFAULT false,
    timezone text NOT NULL DEFAULT 'UTC',
    worksheet_help_style text NOT NULL DEFAULT 'reveal_missed'
);

CREATE TABLE family_invites (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    family_name text,
    email text,
    role text,
    status text DEFAULT 'pending',
    created_at timestamptz DEFAULT now(),
    expires_at timestamptz DEFAULT now() + interval '14 days',
    accepted_at timestamptz,
    token text UNIQUE
);

-- Licences start empty: nothing here seeds a row.
CREATE TABLE licenses (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    tier text,
    valid_until timestamptz,
    status text,
    source text,
    delete_after timestamptz,
    apple_environment text
);

-- The devices signed in to a family (the columns of the device list's rows).
CREATE TABLE devices (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    device_instance_id text NOT NULL UNIQUE,
    auth_user_id uuid DEFAULT auth.uid(),
    family_id uuid,
    user_display_name text,
    name text,
    platform text,
    app_version text,
    registered_at timestamptz DEFAULT now(),
    last_seen timestamptz DEFAULT now()
);

-- ---------------------------------------------------------------- consent

CREATE TABLE consent_acceptances (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    auth_user_id uuid DEFAULT auth.uid(),
    document text,
    document_version text,
    doc_type text,
    version text,
    app_version text,
    platform text,
    user_agent text,
    source_app text,
    accepted_at timestamptz DEFAULT now(),
    UNIQUE (auth_user_id, document, document_version),
    UNIQUE (auth_user_id, doc_type, version)
);

CREATE TABLE legal_change_declines (
    auth_user_id uuid DEFAULT auth.uid(),
    document text,
    document_version text,
    app_version text,
    platform text,
    doc_type text,
    version text,
    user_agent text,
    source_app text,
    declined_at timestamptz DEFAULT now(),
    PRIMARY KEY (auth_user_id, document, document_version)
);

-- A row's document/document_version and doc_type/version name the same thing; either fills the other.
CREATE FUNCTION legal_document_names() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.document := coalesce(NEW.document, NEW.doc_type);
    NEW.document_version := coalesce(NEW.document_version, NEW.version);
    NEW.doc_type := coalesce(NEW.doc_type, NEW.document);
    NEW.version := coalesce(NEW.version, NEW.document_version);
    RETURN NEW;
END $$;
CREATE TRIGGER consent_acceptances_names BEFORE INSERT OR UPDATE ON consent_acceptances
    FOR EACH ROW EXECUTE FUNCTION legal_document_names();
CREATE TRIGGER legal_change_declines_names BEFORE INSERT OR UPDATE ON legal_change_declines
    FOR EACH ROW EXECUTE FUNCTION legal_document_names();

CREATE TABLE marketing_consent (
    auth_user_id uuid PRIMARY KEY DEFAULT auth.uid(),
    consent boolean DEFAULT false,
    consent_at timestamptz,
    consent_method text,
    consent_version text,
    last_changed_at timestamptz DEFAULT now()
);

CREATE TABLE ai_processing_consent (
    family_id uuid PRIMARY KEY,
    granted boolean DEFAULT false,
    consent_version text,
    granted_at timestamptz,
    withdrawn_at timestamptz
);

CREATE TABLE asr_corpus_consent (
    user_id text PRIMARY KEY,
    granted boolean DEFAULT false,
    consent_version text,
    granted_at timestamptz,
    withdrawn_at timestamptz
);

-- ---------------------------------------------------------------- books and pages

CREATE TABLE books (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    pg_id bigint GENERATED BY DEFAULT AS IDENTITY,
    family_id uuid,
    title text,
    author text,
    subject_headings_bisac text[],
    subject_tags text[],
    summary text,
    isbn text,
    eisbn text,
    publisher text,
    publisher_location text,
    publication_date text,
    edition text,
    title_translated text,
    author_translated text,
    summary_translated text,
    publisher_translated text,
    publisher_location_translated text,
    edition_translated text,
    language text,
    page_count integer DEFAULT 0,
    reading_grade integer,
    hsk_band text,
    complexity text,
    status text,
    visibility text,
    source text,
    content_type text,
    source_filename text,
    added_by uuid,
    added_at timestamptz DEFAULT now(),
    published_at timestamptz,
    cover_blob_path text,
    cover_is_default boolean DEFAULT false,
    content_hash text,
    cover_phash text,
    metadata_source text,
    metadata_confidence double precision,
    needs_review boolean DEFAULT false,
    updated_at timestamptz DEFAULT now(),
    version integer DEFAULT 1,
    deleted_at timestamptz,
    example_source_id uuid,
    shared_source_book_id uuid,
    shared_by_user_id uuid,
    shared_by_name text,
    shared_for_reader_id uuid,
    looks_like_isbn text,
    isbn_lookup_vetoed boolean DEFAULT false,
    looks_like_restricted boolean DEFAULT false,
    extension text,
    total_pages_in_file integer
);
CREATE INDEX ON books (family_id);

CREATE TABLE pages (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    book_id uuid,
    page_number integer,
    image_blob_path text,
    original_ocr_text text,
    reference_text text,
    pinyin text,
    english_translation text,
    printed_pinyin text,
    skipped boolean DEFAULT false,
    text_source text,
    text_source_at timestamptz,
    edited_by uuid,
    edited_at timestamptz,
    updated_at timestamptz DEFAULT now(),
    version integer DEFAULT 1,
    removed_at timestamptz,
    image_generation integer DEFAULT 0
);
CREATE INDEX ON pages (book_id);

CREATE TABLE page_edit_requests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    page_id uuid,
    suggested_by uuid,
    suggested_at timestamptz DEFAULT now(),
    proposed_text text,
    reason text,
    status text DEFAULT 'pending',
    reviewed_by uuid,
    reviewed_at timestamptz,
    reviewer_note text
);

CREATE TABLE book_edit_requests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    book_id uuid,
    suggested_by uuid,
    suggested_at timestamptz DEFAULT now(),
    proposed_fields jsonb DEFAULT '{}',
    reason text,
    status text DEFAULT 'pending',
    reviewed_by uuid,
    reviewed_at timestamptz,
    reviewer_note text
);

-- user_id and reader_profile_id name the same reader; whichever a writer sends fills the other.
CREATE TABLE book_reading_grades (
    book_id uuid,
    user_id uuid,
    reader_profile_id uuid,
    reading_grade integer,
    hsk_band text,
    complexity text,
    scale_id text,
    syllabus text,
    graded_at timestamptz DEFAULT now(),
    graded_by uuid,
    PRIMARY KEY (book_id, user_id),
    UNIQUE (book_id, reader_profile_id)
);

CREATE FUNCTION book_reading_grades_reader() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.user_id := coalesce(nullif(NEW.user_id, '00000000-0000-0000-0000-000000000000'), NEW.reader_profile_id);
    NEW.reader_profile_id := coalesce(nullif(NEW.reader_profile_id, '00000000-0000-0000-0000-000000000000'), NEW.user_id);
    RETURN NEW;
END $$;
CREATE TRIGGER book_reading_grades_reader BEFORE INSERT OR UPDATE ON book_reading_grades
    FOR EACH ROW EXECUTE FUNCTION book_reading_grades_reader();

-- The library's history: the row as it was before each change to a book or page (a book's soft delete as 'DELETE').
CREATE TABLE library_history (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    family_id uuid,
    book_id uuid,
    page_id uuid,
    op text NOT NULL,
    old_row jsonb,
    changed_at timestamptz NOT NULL DEFAULT now(),
    changed_by uuid DEFAULT auth.uid(),
    is_restore boolean NOT NULL DEFAULT coalesce(current_setting('almebex.restoring', true), '') = 'on'
);

CREATE FUNCTION record_library_history() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE
    r record := CASE WHEN TG_OP = 'INSERT' THEN NEW ELSE OLD END;
BEGIN
    IF TG_TABLE_NAME = 'books' THEN
        INSERT INTO library_history (family_id, book_id, op, old_row)
        VALUES (r.family_id, r.id,
                CASE WHEN TG_OP = 'UPDATE' AND OLD.deleted_at IS NULL AND NEW.deleted_at IS NOT NULL THEN 'DELETE' ELSE TG_OP END,
                CASE WHEN TG_OP = 'INSERT' THEN NULL ELSE to_jsonb(OLD) END);
    ELSE
        INSERT INTO library_history (family_id, book_id, page_id, op, old_row)
        VALUES ((SELECT family_id FROM books WHERE id = r.book_id), r.book_id, r.id, TG_OP,
                CASE WHEN TG_OP = 'INSERT' THEN NULL ELSE to_jsonb(OLD) END);
    END IF;
    RETURN NULL;
END $$;
CREATE TRIGGER books_history AFTER INSERT OR UPDATE OR DELETE ON books
    FOR EACH ROW EXECUTE FUNCTION record_library_history();
CREATE TRIGGER pages_history AFTER INSERT OR UPDATE OR DELETE ON pages
    FOR EACH ROW EXECUTE FUNCTION record_library_history();

-- ---------------------------------------------------------------- reading

CREATE TABLE reading_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    book_id uuid,
    started_at timestamptz DEFAULT now(),
    ended_at timestamptz,
    mode text,
    status text,
    device_name text,
    app_version text,
    remark text,
    recording_blob_path text,
    original_recording_blob_path text,
    capture_id uuid,
    capture_kind text,
    echo_unit text,
    book_title_snapshot text,
    updated_at timestamptz DEFAULT now()
);

CREATE TABLE analyses (
    session_id uuid PRIMARY KEY,
    overall_score_pct double precision,
    words_expected integer,
    words_correct integer,
    words_missed integer,
    words_substituted integer,
    words_inserted integer,
    transcript_json jsonb,
    alignment_json jsonb,
    generated_at timestamptz DEFAULT now(),
    analysis_app_version text,
    partial_words_attempted integer,
    partial_words_total integer,
    reference_scope text
);

CREATE TABLE reading_comprehension_checks (
    session_id uuid,
    question_index integer,
    prompt text,
    options text[],
    correct_index integer,
    selected_index integer,
    skill text,
    PRIMARY KEY (session_id, question_index)
);

CREATE TABLE reading_mark_overrides (
    id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    session_id uuid,
    reference_index integer,
    corrected_type text,
    is_revert boolean DEFAULT false,
    reason text,
    overridden_by_name text,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE reader_notes (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    reader_id uuid,
    session_id uuid,
    spelling_session_id uuid,
    flashcard_session_id uuid,
    game_result_id uuid,
    recall_check_run_id uuid,
    body text,
    author_id uuid,
    author_name text,
    author_kind text,
    created_at timestamptz DEFAULT now(),
    superseded_by uuid,
    deleted_at timestamptz,
    deleted_by_name text,
    visible_to_reader boolean DEFAULT true,
    visible_to_parents boolean DEFAULT true,
    visible_to_teachers boolean DEFAULT true,
    anchor_kind text,
    anchor_id uuid
);

-- The teachers a comment is addressed to.
CREATE TABLE reader_note_targets (
    note_id uuid REFERENCES reader_notes ON DELETE CASCADE,
    teacher_id uuid,
    teacher_name text,
    PRIMARY KEY (note_id, teacher_id)
);

CREATE TABLE reading_report_views (
    id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    reader_id uuid,
    book_id uuid,
    viewed_by uuid,
    viewed_at timestamptz DEFAULT now()
);

-- One row a reader, kind of activity and local day.
CREATE TABLE reading_activity (
    user_id uuid,
    kind text,
    local_date date,
    recorded_at timestamptz DEFAULT now(),
    PRIMARY KEY (user_id, kind, local_date)
);

CREATE TABLE recall_check_runs (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    book_id uuid,
    book_title_snapshot text,
    language text,
    started_at timestamptz DEFAULT now(),
    completed_at timestamptz,
    app_version text,
    answers jsonb,
    completed boolean DEFAULT false
);

CREATE TABLE reader_profiles (
    user_id uuid,
    language text,
    home_chinese text,
    outside_chinese text,
    leisure_reading_chinese text,
    media_chinese text,
    consented_by uuid,
    consented_at timestamptz,
    survey_version integer,
    created_at timestamptz DEFAULT now(),
    updated_at timestamptz DEFAULT now(),
    PRIMARY KEY (user_id, language)
);

CREATE TABLE reader_language_profiles (
    user_id uuid,
    language text,
    tuition_individual_hours double precision,
    tuition_group_hours double precision,
    course_level text,
    moe_stream text,
    moe_edition text,
    created_at timestamptz DEFAULT now(),
    updated_at timestamptz DEFAULT now(),
    PRIMARY KEY (user_id, language)
);

CREATE TABLE assessment_marks (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    language text,
    term_label text,
    term_date date,
    report_month date,
    course_level text,
    school_level text,
    mark double precision,
    mark_max double precision,
    is_baseline boolean DEFAULT false,
    recorded_by uuid,
    recorded_by_name text,
    change_reason text,
    created_at timestamptz DEFAULT now(),
    revision bigint
);

CREATE SEQUENCE assessment_mark_revisions;

-- recorded_by_name and revision are the database's to set.
CREATE FUNCTION assessment_marks_stamp() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.revision := nextval('assessment_mark_revisions');
    NEW.recorded_by_name := (SELECT display_name FROM users WHERE id = NEW.recorded_by OR auth_user_id = NEW.recorded_by LIMIT 1);
    RETURN NEW;
END $$;
CREATE TRIGGER assessment_marks_stamp BEFORE INSERT OR UPDATE ON assessment_marks
    FOR EACH ROW EXECUTE FUNCTION assessment_marks_stamp();

CREATE TABLE badges (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    badge_type text,
    earned_at timestamptz DEFAULT now(),
    session_id uuid
);

CREATE TABLE cloud_school_terms (
    user_id uuid,
    term_index integer,
    start_date date,
    end_date date,
    updated_at timestamptz DEFAULT now(),
    PRIMARY KEY (user_id, term_index)
);

CREATE TABLE cloud_sync_cursors (
    user_id uuid PRIMARY KEY,
    last_pulled_at timestamptz
);

-- ---------------------------------------------------------------- activities

CREATE TABLE flashcard_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    user_id uuid,
    book_id uuid,
    book_title_snapshot text,
    cards_total integer,
    cards_seen integer,
    completed boolean DEFAULT false,
    duration_ms integer,
    active_ms integer,
    section_index integer,
    app_version text,
    details jsonb,
    details_json jsonb,
    spoken_total integer,
    spoken_correct integer,
    accuracy_pct double precision,
    recording_blob_path text,
    started_at timestamptz DEFAULT now()
);

CREATE TABLE game_results (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    user_id uuid,
    book_id uuid,
    book_title_snapshot text,
    score integer,
    max_score integer,
    cards_played integer,
    accuracy_pct double precision,
    duration_ms integer,
    section_index integer,
    details jsonb,
    details_json jsonb,
    app_version text,
    played_at timestamptz DEFAULT now()
);

CREATE TABLE word_list_tests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    user_id uuid,
    book_id uuid,
    book_title_snapshot text,
    section_index integer,
    session_id uuid,
    items_total integer,
    items_correct integer,
    accuracy_pct double precision,
    duration_ms integer,
    details jsonb,
    taken_at timestamptz DEFAULT now()
);

CREATE TABLE spelling_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    user_id uuid,
    book_id uuid,
    book_title_snapshot text,
    section_index integer,
    mode text,
    started_at timestamptz DEFAULT now(),
    completed_at timestamptz,
    overall_mark double precision,
    words_total integer,
    words_correct integer,
    needs_photo boolean DEFAULT false,
    sheet_paths text[],
    analysis_app_version text,
    analysed_at timestamptz,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE spelling_submissions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    session_id uuid REFERENCES spelling_sessions ON DELETE CASCADE,
    word_text text,
    kind text,
    blob_path text,
    crop_blob_path text,
    original_blob_path text,
    crop_x double precision,
    crop_y double precision,
    crop_w double precision,
    crop_h double precision,
    crop_is_manual boolean DEFAULT false,
    is_correct boolean,
    correctness_mark double precision,
    transcription text,
    penmanship_notes text,
    component_feedback text,
    suggestions text,
    feedback text,
    confidence text,
    needs_parent_review boolean DEFAULT false,
    parent_override_mark double precision,
    duration_ms integer,
    speech_start_ms integer,
    speech_end_ms integer,
    created_at timestamptz DEFAULT now()
);

-- A submission's marking (its row as it stood) before a re-check replaced it; restoring takes the newest.
CREATE TABLE spelling_marking_history (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    session_id uuid REFERENCES spelling_sessions ON DELETE CASCADE,
    submission_id uuid REFERENCES spelling_submissions ON DELETE CASCADE,
    marking jsonb,
    app_version text,
    created_at timestamptz DEFAULT now()
);

CREATE VIEW spelling_section_cadence AS
    SELECT book_id, section_index, user_id, mode, count(*)::integer AS times_done,
           max(coalesce(completed_at, started_at)) AS last_done_at, max(family_id::text)::uuid AS family_id
    FROM spelling_sessions
    WHERE completed_at IS NOT NULL
    GROUP BY book_id, section_index, user_id, mode;

CREATE TABLE school_spelling_results (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    user_id uuid,
    book_id uuid,
    section_index integer,
    test_date date,
    marks_awarded numeric,
    marks_total numeric,
    score_pct double precision GENERATED ALWAYS AS (
        CASE WHEN marks_total > 0 THEN round(marks_awarded * 100 / marks_total, 2)::double precision ELSE 0 END) STORED,
    photo_blob_path text,
    photo_blob_paths text[],
    entry_source text,
    analysed_at timestamptz,
    analysis_app_version text,
    notes text,
    recorded_by uuid,
    created_at timestamptz DEFAULT now(),
    updated_at timestamptz DEFAULT now()
);

CREATE FUNCTION touch_updated_at() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.updated_at := now();
    RETURN NEW;
END $$;
CREATE TRIGGER school_spelling_results_touch BEFORE UPDATE ON school_spelling_results
    FOR EACH ROW EXECUTE FUNCTION touch_updated_at();

CREATE TABLE school_spelling_result_words (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    result_id uuid REFERENCES school_spelling_results ON DELETE CASCADE,
    ordinal integer,
    word_text text,
    is_correct boolean,
    transcription text,
    confidence text,
    needs_parent_review boolean DEFAULT false,
    created_at timestamptz DEFAULT now()
);

-- A word a reader skips in one book (a teacher's skip waits unapproved until a parent approves it).
CREATE TABLE skipped_words (
    user_id uuid,
    family_id uuid,
    book_id uuid,
    word_key text,
    word_text text,
    approved boolean DEFAULT true,
    created_at timestamptz DEFAULT now(),
    PRIMARY KEY (user_id, book_id, word_key)
);

-- book_title_snapshot is the book's title when the session was written.
CREATE FUNCTION snapshot_book_title() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.book_title_snapshot := coalesce((SELECT title FROM books WHERE id = NEW.book_id), NEW.book_title_snapshot);
    RETURN NEW;
END $$;
CREATE TRIGGER reading_sessions_title BEFORE INSERT ON reading_sessions
    FOR EACH ROW EXECUTE FUNCTION snapshot_book_title();
CREATE TRIGGER spelling_sessions_title BEFORE INSERT ON spelling_sessions
    FOR EACH ROW EXECUTE FUNCTION snapshot_book_title();
CREATE TRIGGER game_results_title BEFORE INSERT ON game_results
    FOR EACH ROW EXECUTE FUNCTION snapshot_book_title();

CREATE TABLE listening_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    family_id uuid,
    book_id uuid,
    book_title_snapshot text,
    page_number integer,
    language text,
    question_language text,
    passage_text text,
    reading_grade integer,
    voice_kind text,
    voice_id text,
    plays_used integer DEFAULT 0,
    scored boolean DEFAULT false,
    started_at timestamptz DEFAULT now(),
    completed_at timestamptz
);

CREATE VIEW v_listening_sessions AS SELECT * FROM listening_sessions;

CREATE TABLE listening_comprehension_checks (
    session_id uuid REFERENCES listening_sessions ON DELETE CASCADE,
    question_index integer,
    prompt text,
    options text[],
    correct_index integer,
    selected_index integer,
    skill text,
    is_correct boolean GENERATED ALWAYS AS (selected_index IS NOT DISTINCT FROM correct_index) STORED,
    created_at timestamptz DEFAULT now(),
    PRIMARY KEY (session_id, question_index)
);

CREATE TABLE listening_answer_overrides (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    session_id uuid REFERENCES listening_sessions ON DELETE CASCADE,
    question_index integer,
    corrected_correct boolean,
    overridden_by_name text,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE oral_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    family_id uuid,
    book_id uuid,
    book_title_snapshot text,
    page_number integer,
    language text,
    rung smallint,
    stimulus_kind text,
    video_clip_id uuid,
    video_title_snapshot text,
    level_label text,
    gloss_language text,
    conversation_id text,
    reading_session_id uuid,
    is_embargoed boolean DEFAULT false,
    started_at timestamptz DEFAULT now(),
    completed_at timestamptz
);

CREATE TABLE oral_session_turns (
    session_id uuid REFERENCES oral_sessions ON DELETE CASCADE,
    turn_index integer,
    speaker text,
    text text,
    english text,
    gloss text,
    audio_path text,
    asr_route text,
    duration_ms integer,
    replays integer DEFAULT 0,
    slower_used boolean DEFAULT false,
    english_used boolean DEFAULT false,
    created_at timestamptz DEFAULT now(),
    PRIMARY KEY (session_id, turn_index)
);

CREATE TABLE oral_feedback (
    session_id uuid REFERENCES oral_sessions ON DELETE CASCADE,
    area text,
    band text,
    evidence text,
    PRIMARY KEY (session_id, area)
);

CREATE TABLE oral_feedback_overrides (
    session_id uuid REFERENCES oral_sessions ON DELETE CASCADE,
    area text,
    band text,
    overridden_by_name text,
    PRIMARY KEY (session_id, area)
);

CREATE TABLE oral_video_clips (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    family_id uuid,
    created_by uuid,
    blob_path text,
    title text,
    description text,
    duration_ms integer,
    size_bytes bigint,
    content_type text,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE worksheet_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    title text,
    image_blob_path text,
    page_blob_paths text[],
    ocr_text text,
    status text,
    created_at timestamptz DEFAULT now(),
    updated_at timestamptz DEFAULT now()
);

CREATE TABLE worksheet_messages (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    session_id uuid REFERENCES worksheet_sessions ON DELETE CASCADE,
    role text,
    content text,
    created_at timestamptz DEFAULT now()
);

CREATE TABLE composition_attempts (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    family_id uuid,
    language text,
    school_year integer,
    prompt_key text,
    prompt_title text,
    prompt_text text,
    plan_json text,
    page_blob_paths text[],
    transcript text,
    transcript_confirmed_at timestamptz,
    unit_count integer,
    ruled_lines integer,
    started_at timestamptz DEFAULT now(),
    completed_at timestamptz,
    feedback_summary text,
    needs_parent_review boolean DEFAULT false,
    parent_note text,
    feedback_at timestamptz,
    feedback_json text
);

CREATE TABLE composition_findings (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    attempt_id uuid REFERENCES composition_attempts ON DELETE CASCADE,
    user_id uuid,
    category text,
    excerpt text,
    char_offset integer DEFAULT 0,
    explanation text,
    suggestion text,
    component_feedback text,
    confidence text,
    dismissed_by_parent boolean DEFAULT false,
    dismissed_at timestamptz,
    superseded_at timestamptz
);

CREATE TABLE notifications (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    type text,
    payload jsonb DEFAULT '{}',
    payload_json jsonb,
    created_at timestamptz DEFAULT now(),
    read_at timestamptz,
    opened_at timestamptz,
    delivered_push_at timestamptz
);

CREATE TABLE notification_prefs (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id uuid,
    category text,
    created_at timestamptz DEFAULT now(),
    UNIQUE (user_id, category)
);

-- ---------------------------------------------------------------- teachers and assignments

CREATE TABLE reader_access_grants (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    reader_id uuid,
    teacher_id uuid,
    teacher_email text,
    status text DEFAULT 'pending',
    initiated_by text,
    caption text,
    created_by uuid,
    created_by_name text,
    approved_by uuid,
    approved_by_name text,
    revoked_by uuid,
    revoked_by_name text,
    created_at timestamptz DEFAULT now(),
    accepted_at timestamptz,
    revoked_at timestamptz,
    expires_at timestamptz DEFAULT now() + interval '1 year',
    deleted_by_reader_at timestamptz
);

-- Whether the signed-in account may act for a reader: a member of the reader's family, or a
-- teacher holding an active grant.
CREATE FUNCTION can_act_for_reader(p_reader_id uuid) RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT EXISTS (SELECT 1 FROM users r JOIN users me ON me.family_id = r.family_id
                   WHERE r.id = p_reader_id AND me.id IN (SELECT current_profile_ids()))
        OR EXISTS (SELECT 1 FROM reader_access_grants g
                   WHERE g.reader_id = p_reader_id AND g.status = 'active' AND g.expires_at > now()
                     AND g.teacher_id IN (SELECT current_profile_ids()))
        OR p_reader_id IN (SELECT current_profile_ids())
$$;

-- The live books of the families whose readers the signed-in account holds an active grant for.
CREATE VIEW granted_reader_books AS
    SELECT b.* FROM books b
    WHERE b.deleted_at IS NULL
      AND b.family_id IN (SELECT r.family_id FROM reader_access_grants g JOIN users r ON r.id = g.reader_id
                          WHERE g.status = 'active' AND g.expires_at > now() AND g.teacher_id IN (SELECT current_profile_ids()))
      AND b.family_id NOT IN (SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids()) AND family_id IS NOT NULL);

CREATE FUNCTION not_allowed() RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION 'not allowed' USING ERRCODE = 'insufficient_privilege', HINT = 'not_allowed';
END $$;

-- The assignments as set; the assignments view adds the progress each has made.
CREATE TABLE assignment_rows (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    reader_id uuid,
    family_id uuid,
    book_id uuid,
    book_title text,
    section_index integer,
    kind text,
    activity_kind text,
    score_kind text,
    target_count integer DEFAULT 1,
    target_score_pct double precision,
    stop_early boolean DEFAULT false,
    due_on date,
    counts_from timestamptz DEFAULT now(),
    note text,
    author_id uuid,
    author_name text,
    author_kind text,
    manually_done_at timestamptz,
    manually_done_by_name text,
    cancelled_at timestamptz,
    cancelled_by_name text,
    cancel_reason text,
    created_at timestamptz DEFAULT now()
);

-- Every finished activity that can count toward an assignment, with its score in percent.
CREATE VIEW assignment_activity AS
    SELECT s.user_id, s.book_id, NULL::integer AS section_index, 'read' AS kind,
           coalesce(s.ended_at, s.started_at) AS done_at, a.overall_score_pct AS score
    FROM reading_sessions s LEFT JOIN analyses a ON a.session_id = s.id
    WHERE s.ended_at IS NOT NULL OR s.status = 'completed'
    UNION ALL
    SELECT user_id, book_id, section_index, 'word_list_practice', started_at, accuracy_pct
    FROM flashcard_sessions WHERE completed
    UNION ALL
    SELECT user_id, book_id, section_index, 'word_list_practice', played_at, accuracy_pct FROM game_results
    UNION ALL
    SELECT user_id, book_id, section_index, 'word_list_test', taken_at, accuracy_pct FROM word_list_tests
    UNION ALL
    SELECT user_id, book_id, section_index,
           CASE WHEN mode LIKE '%say%' THEN 'spelling_say_repeat' WHEN mode LIKE '%test%' THEN 'spelling_test' ELSE 'spelling_write' END,
           completed_at, CASE WHEN words_total > 0 THEN words_correct * 100.0 / words_total END
    FROM spelling_sessions WHERE completed_at IS NOT NULL
    UNION ALL
    SELECT user_id, book_id, section_index, 'spelling_test', created_at, score_pct FROM school_spelling_results
    UNION ALL
    SELECT user_id, book_id, NULL, 'oral_practice', completed_at, NULL FROM oral_sessions WHERE completed_at IS NOT NULL;

CREATE VIEW assignments AS
    WITH counted AS (
        SELECT a.*, coalesce(a.activity_kind, a.kind) AS activity,
               (SELECT count(*)::integer FROM assignment_activity x
                 WHERE x.user_id = a.reader_id AND x.kind = coalesce(a.activity_kind, a.kind)
                   AND (a.book_id IS NULL OR x.book_id = a.book_id)
                   AND (a.section_index IS NULL OR x.section_index IS NULL OR x.section_index = a.section_index)
                   AND x.done_at >= a.counts_from) AS done,
               (SELECT max(x.done_at) FROM assignment_activity x
                 WHERE x.user_id = a.reader_id AND x.kind = coalesce(a.activity_kind, a.kind)
                   AND (a.book_id IS NULL OR x.book_id = a.book_id)
                   AND (a.section_index IS NULL OR x.section_index IS NULL OR x.section_index = a.section_index)
                   AND x.done_at >= a.counts_from) AS last_at,
               (SELECT max(x.score) FROM assignment_activity x
                 WHERE x.user_id = a.reader_id AND x.kind = coalesce(a.score_kind, a.activity_kind, a.kind)
                   AND (a.book_id IS NULL OR x.book_id = a.book_id)
                   AND (a.section_index IS NULL OR x.section_index IS NULL OR x.section_index = a.section_index)
                   AND x.done_at >= a.counts_from) AS best
        FROM assignment_rows a
    ), met AS (
        SELECT c.*, c.done >= c.target_count AS count_ok,
               c.target_score_pct IS NULL OR coalesce(c.best, -1) >= c.target_score_pct AS score_ok
        FROM counted c
    )
    SELECT id, reader_id, family_id, book_id, book_title, section_index, coalesce(kind, activity) AS kind,
           activity AS activity_kind, score_kind, target_count, target_score_pct, stop_early, due_on, counts_from, note,
           author_id, author_name, author_kind, author_kind = 'teacher' AS set_by_teacher,
           manually_done_at, manually_done_by_name, cancelled_at, cancelled_by_name, cancel_reason,
           cancelled_at IS NOT NULL AS is_cancelled,
           done AS times_done, greatest(target_count - done, 0) AS remaining, last_at AS last_attempt_at,
           best AS best_score, count_ok AS count_met, score_ok AS score_met,
           manually_done_at IS NOT NULL AS completed_manually,
           manually_done_at IS NOT NULL OR (count_ok AND score_ok)
               OR (stop_early AND target_score_pct IS NOT NULL AND done > 0 AND score_ok) AS is_complete,
           CASE WHEN manually_done_at IS NOT NULL THEN manually_done_at
                WHEN (count_ok AND score_ok) OR (stop_early AND target_score_pct IS NOT NULL AND done > 0 AND score_ok)
                THEN last_at END AS met_at
    FROM met;

-- One row an assignment with its progress, under the names the app's progress rows use.
CREATE VIEW assignment_progress AS
    SELECT id AS assignment_id, reader_id, family_id, book_id, book_title, section_index, activity_kind,
           score_kind AS score_activity_kind, target_count, target_score_pct, stop_early, due_on, counts_from, note,
           author_id, author_name, author_kind, manually_done_at, manually_done_by_name, cancelled_at, cancelled_by_name,
           cancel_reason, times_done, remaining, last_attempt_at, best_score, count_met, score_met, completed_manually,
           is_complete, met_at
    FROM assignments;

CREATE FUNCTION create_assignment(
    p_reader_id uuid, p_book_id uuid, p_section_index integer, p_activity_kind text, p_score_kind text,
    p_target_count integer, p_target_score_pct double precision, p_stop_early boolean, p_due_on date,
    p_counts_from timestamptz, p_kind text, p_note text, p_family_id uuid) RETURNS uuid LANGUAGE plpgsql AS $$
DECLARE
    me users := current_profile();
    reader_family uuid := (SELECT family_id FROM users WHERE id = p_reader_id);
    new_id uuid;
BEGIN
    IF me.id IS NULL OR NOT can_act_for_reader(p_reader_id) THEN PERFORM not_allowed(); END IF;
    INSERT INTO assignment_rows (reader_id, family_id, book_id, book_title, section_index, kind, activity_kind, score_kind,
                             target_count, target_score_pct, stop_early, due_on, counts_from, note,
                             author_id, author_name, author_kind)
    VALUES (p_reader_id, coalesce(reader_family, p_family_id), p_book_id, (SELECT title FROM books WHERE id = p_book_id),
            p_section_index, coalesce(p_kind, p_activity_kind), coalesce(p_activity_kind, p_kind), p_score_kind,
            coalesce(p_target_count, 1), p_target_score_pct, coalesce(p_stop_early, false), p_due_on,
            coalesce(p_counts_from, now()), p_note, me.id, me.display_name,
            CASE WHEN me.family_id = reader_family OR me.id = p_reader_id THEN 'parent' ELSE 'teacher' END)
    RETURNING id INTO new_id;
    RETURN new_id;
END $$;

CREATE FUNCTION assignment_for_update(p_assignment_id uuid) RETURNS assignment_rows LANGUAGE plpgsql AS $$
DECLARE
    a assignment_rows := (SELECT x FROM assignment_rows x WHERE x.id = p_assignment_id FOR UPDATE);
BEGIN
    IF a.id IS NULL THEN RAISE EXCEPTION 'assignment not found' USING ERRCODE = 'P0002'; END IF;
    IF NOT can_act_for_reader(a.reader_id) THEN PERFORM not_allowed(); END IF;
    RETURN a;
END $$;

CREATE FUNCTION edit_assignment(p_assignment_id uuid, p_target_count integer, p_target_score_pct double precision,
    p_stop_early boolean, p_due_on date, p_note text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM assignment_for_update(p_assignment_id);
    UPDATE assignment_rows SET target_count = coalesce(p_target_count, target_count),
                           target_score_pct = p_target_score_pct,
                           stop_early = coalesce(p_stop_early, stop_early),
                           due_on = p_due_on,
                           note = p_note
    WHERE id = p_assignment_id;
END $$;

CREATE FUNCTION cancel_assignment(p_assignment_id uuid, p_reason text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM assignment_for_update(p_assignment_id);
    UPDATE assignment_rows SET cancelled_at = now(), cancelled_by_name = (current_profile()).display_name, cancel_reason = p_reason
    WHERE id = p_assignment_id AND cancelled_at IS NULL;
END $$;

CREATE FUNCTION restore_assignment(p_assignment_id uuid) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM assignment_for_update(p_assignment_id);
    UPDATE assignment_rows SET cancelled_at = NULL, cancelled_by_name = NULL, cancel_reason = NULL WHERE id = p_assignment_id;
END $$;

CREATE FUNCTION mark_done_manually(p_assignment_id uuid, p_done boolean) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM assignment_for_update(p_assignment_id);
    UPDATE assignment_rows
    SET manually_done_at = CASE WHEN p_done THEN coalesce(manually_done_at, now()) END,
        manually_done_by_name = CASE WHEN p_done THEN coalesce(manually_done_by_name, (current_profile()).display_name) END
    WHERE id = p_assignment_id;
END $$;

-- ---------------------------------------------------------------- reader access grants

-- The profile behind an account's email (its oldest live profile).
CREATE FUNCTION profile_by_email(p_email text) RETURNS users LANGUAGE sql STABLE AS $$
    SELECT u.* FROM users u JOIN auth.users a ON a.id = u.auth_user_id
    WHERE a.email = lower(trim(p_email)) AND u.removed_at IS NULL ORDER BY u.created_at LIMIT 1
$$;

-- A teacher asks for access to a reader: the grant waits for the reader's family to approve it.
CREATE FUNCTION zr_grant_reader_access_by_email(p_actor_id uuid, p_reader_email text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    actor users := (SELECT u FROM users u WHERE u.id = p_actor_id);
    reader users := profile_by_email(p_reader_email);
BEGIN
    IF actor.id IS NULL OR actor.id NOT IN (SELECT current_profile_ids()) THEN PERFORM not_allowed(); END IF;
    IF reader.id IS NULL THEN RAISE EXCEPTION 'No reader with that email' USING HINT = 'reader_not_found'; END IF;
    IF EXISTS (SELECT 1 FROM reader_access_grants WHERE reader_id = reader.id AND teacher_id = actor.id
               AND status IN ('pending', 'active')) THEN RETURN; END IF;
    INSERT INTO reader_access_grants (reader_id, teacher_id, teacher_email, status, initiated_by, created_by, created_by_name)
    VALUES (reader.id, actor.id, (SELECT email FROM auth.users WHERE id = actor.auth_user_id), 'pending', 'teacher',
            actor.id, actor.display_name);
END $$;

-- A parent of the reader's family gives a teacher access at once.
CREATE FUNCTION admin_grant_reader_access_by_email(p_actor_id uuid, p_reader_id uuid, p_teacher_email text)
    RETURNS uuid LANGUAGE plpgsql AS $$
DECLARE
    actor users := (SELECT u FROM users u WHERE u.id = p_actor_id);
    teacher users := profile_by_email(p_teacher_email);
    grant_id uuid;
BEGIN
    IF actor.id IS NULL OR actor.id NOT IN (SELECT current_profile_ids())
       OR actor.family_id IS DISTINCT FROM (SELECT family_id FROM users WHERE id = p_reader_id) THEN
        PERFORM not_allowed();
    END IF;
    IF teacher.id IS NULL THEN RAISE EXCEPTION 'No teacher with that email' USING HINT = 'teacher_not_found'; END IF;
    SELECT id INTO grant_id FROM reader_access_grants
    WHERE reader_id = p_reader_id AND teacher_email = lower(trim(p_teacher_email)) AND status IN ('pending', 'active');
    IF grant_id IS NOT NULL THEN
        UPDATE reader_access_grants SET status = 'active', teacher_id = coalesce(teacher_id, teacher.id), accepted_at = now(),
               approved_by = actor.id, approved_by_name = actor.display_name
        WHERE id = grant_id;
        RETURN grant_id;
    END IF;
    INSERT INTO reader_access_grants (reader_id, teacher_id, teacher_email, status, initiated_by, created_by, created_by_name,
                                      approved_by, approved_by_name, accepted_at)
    VALUES (p_reader_id, teacher.id, lower(trim(p_teacher_email)), 'active', 'admin', actor.id, actor.display_name,
            actor.id, actor.display_name, now())
    RETURNING id INTO grant_id;
    RETURN grant_id;
END $$;

CREATE FUNCTION grant_for_actor(p_grant_id uuid) RETURNS reader_access_grants LANGUAGE plpgsql AS $$
DECLARE
    g reader_access_grants := (SELECT x FROM reader_access_grants x WHERE x.id = p_grant_id FOR UPDATE);
BEGIN
    IF g.id IS NULL OR NOT (can_act_for_reader(g.reader_id) OR g.teacher_id IN (SELECT current_profile_ids())) THEN
        PERFORM not_allowed();
    END IF;
    RETURN g;
END $$;

CREATE FUNCTION zr_revoke_reader_access_grant(p_grant_id uuid) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM grant_for_actor(p_grant_id);
    UPDATE reader_access_grants SET status = 'revoked', revoked_at = now(),
           revoked_by = (current_profile()).id, revoked_by_name = (current_profile()).display_name
    WHERE id = p_grant_id AND status <> 'revoked';
END $$;

CREATE FUNCTION zr_reader_leave_reader_access_grant(p_grant_id uuid) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM zr_revoke_reader_access_grant(p_grant_id);
END $$;

CREATE FUNCTION zr_reader_delete_reader_access_grant(p_grant_id uuid) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM grant_for_actor(p_grant_id);
    DELETE FROM reader_access_grants WHERE id = p_grant_id;
END $$;

CREATE FUNCTION zr_update_reader_access_caption(p_actor_id uuid, p_reader_id uuid, p_caption text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF p_actor_id IS NULL OR p_actor_id NOT IN (SELECT current_profile_ids()) THEN PERFORM not_allowed(); END IF;
    UPDATE reader_access_grants SET caption = p_caption
    WHERE reader_id = p_reader_id AND teacher_id = p_actor_id AND status IN ('pending', 'active');
    IF NOT FOUND THEN PERFORM not_allowed(); END IF;
END $$;

CREATE FUNCTION grant_effective_status(g reader_access_grants, p_at timestamptz) RETURNS text LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN g.status = 'active' AND g.expires_at <= p_at THEN 'revoked' ELSE g.status END
$$;

-- The readers the actor (a teacher) holds grants for, one row a reader.
CREATE FUNCTION zr_get_visible_granted_readers(p_actor_id uuid, p_at timestamptz)
    RETURNS TABLE (id uuid, reader_id uuid, teacher_id uuid, caption text, granted_at timestamptz, created_at timestamptz,
                   reader_email text, reader_display_name text, grant_count integer, approved_grant_count integer,
                   effective_status text)
    LANGUAGE plpgsql STABLE AS $$
BEGIN
    IF p_actor_id IS NULL OR p_actor_id NOT IN (SELECT current_profile_ids()) THEN PERFORM not_allowed(); END IF;
    RETURN QUERY
    SELECT DISTINCT ON (g.reader_id) g.id, g.reader_id, g.teacher_id, coalesce(g.caption, ''), g.accepted_at, g.created_at,
           a.email, r.display_name,
           (count(*) OVER w)::integer, (count(*) FILTER (WHERE g.status = 'active') OVER w)::integer,
           grant_effective_status(g, coalesce(p_at, now()))
    FROM reader_access_grants g
    LEFT JOIN users r ON r.id = g.reader_id
    LEFT JOIN auth.users a ON a.id = r.auth_user_id
    WHERE g.teacher_id = p_actor_id AND g.status <> 'revoked'
    WINDOW w AS (PARTITION BY g.reader_id)
    ORDER BY g.reader_id, (g.status = 'active') DESC, g.created_at DESC;
END $$;

-- The teachers linked to one reader.
CREATE FUNCTION zr_get_reader_teacher_links(p_actor_id uuid, p_reader_id uuid, p_at timestamptz)
    RETURNS TABLE (reader_id uuid, teacher_id uuid, teacher_email text, teacher_display_name text, caption text,
                   effective_status text, granted_at timestamptz)
    LANGUAGE plpgsql STABLE AS $$
BEGIN
    IF NOT can_act_for_reader(p_reader_id) THEN PERFORM not_allowed(); END IF;
    RETURN QUERY
    SELECT g.reader_id, g.teacher_id, g.teacher_email, t.display_name, g.caption,
           grant_effective_status(g, coalesce(p_at, now())), g.accepted_at
    FROM reader_access_grants g LEFT JOIN users t ON t.id = g.teacher_id
    WHERE g.reader_id = p_reader_id AND g.teacher_id IS NOT NULL AND g.status <> 'revoked'
    ORDER BY g.created_at;
END $$;

-- A teacher's share of one of its family's books with a reader who granted it access (the share-book function's
-- copy): the book and its live pages are copied into the reader's family, once per family and source book.
CREATE FUNCTION share_book_with_reader(p_book_id uuid, p_reader_id uuid)
    RETURNS TABLE (book_id uuid, title text, shared integer) LANGUAGE plpgsql AS $$
DECLARE
    me users := current_profile();
    reader_family uuid := (SELECT family_id FROM users WHERE id = p_reader_id AND removed_at IS NULL);
    source books := (SELECT b FROM books b WHERE b.id = p_book_id AND b.deleted_at IS NULL
                     AND b.family_id IN (SELECT auth.family_ids()));
    copy_id uuid;
BEGIN
    IF source.id IS NULL OR reader_family IS NULL OR p_reader_id NOT IN (SELECT auth.granted_reader_ids()) THEN
        PERFORM not_allowed();
    END IF;
    SELECT b.id INTO copy_id FROM books b
    WHERE b.family_id = reader_family AND b.shared_source_book_id = p_book_id AND b.deleted_at IS NULL;
    IF copy_id IS NOT NULL THEN
        RETURN QUERY SELECT copy_id, source.title, 0;
        RETURN;
    END IF;
    source.id := gen_random_uuid();
    source.pg_id := nextval(pg_get_serial_sequence('books', 'pg_id'));
    source.family_id := reader_family;
    source.added_at := now();
    source.updated_at := now();
    source.shared_source_book_id := p_book_id;
    source.shared_by_user_id := me.id;
    source.shared_by_name := me.display_name;
    source.shared_for_reader_id := p_reader_id;
    INSERT INTO books SELECT (source).*;
    INSERT INTO pages (book_id, page_number, image_blob_path, original_ocr_text, reference_text, pinyin, english_translation,
                       printed_pinyin, skipped, text_source, text_source_at, edited_by, edited_at, image_generation)
    SELECT source.id, p.page_number, p.image_blob_path, p.original_ocr_text, p.reference_text, p.pinyin, p.english_translation,
           p.printed_pinyin, p.skipped, p.text_source, p.text_source_at, p.edited_by, p.edited_at, p.image_generation
    FROM pages p WHERE p.book_id = p_book_id AND p.removed_at IS NULL;
    RETURN QUERY SELECT source.id, source.title, 1;
END $$;

-- ---------------------------------------------------------------- profile upserts (for the signed-in account)

-- The reader profile of the signed-in account, or of p_user_id, a reader of its family.
CREATE FUNCTION cloud_upsert_reader_profile(p_language text, p_home_chinese text, p_outside_chinese text,
    p_leisure_reading_chinese text, p_media_chinese text, p_consented_by uuid, p_consented_at timestamptz,
    p_survey_version integer, p_user_id uuid DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    me uuid := coalesce(p_user_id, (current_profile()).id);
BEGIN
    IF NOT EXISTS (SELECT 1 FROM users WHERE id = me AND family_id IN (SELECT auth.family_ids())) THEN PERFORM not_allowed(); END IF;
    INSERT INTO reader_profiles (user_id, language, home_chinese, outside_chinese, leisure_reading_chinese, media_chinese,
                                 consented_by, consented_at, survey_version)
    VALUES (me, p_language, p_home_chinese, p_outside_chinese, p_leisure_reading_chinese, p_media_chinese,
            p_consented_by, p_consented_at, p_survey_version)
    ON CONFLICT (user_id, language) DO UPDATE
    SET home_chinese = EXCLUDED.home_chinese, outside_chinese = EXCLUDED.outside_chinese,
        leisure_reading_chinese = EXCLUDED.leisure_reading_chinese, media_chinese = EXCLUDED.media_chinese,
        consented_by = EXCLUDED.consented_by, consented_at = EXCLUDED.consented_at,
        survey_version = EXCLUDED.survey_version, updated_at = now();
END $$;

-- Changes the signed-in account's row, or p_user_id's, a reader of its family.
CREATE FUNCTION update_current_profile(p_changes jsonb, p_user_id uuid DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    me uuid := coalesce(p_user_id, (current_profile()).id);
BEGIN
    IF NOT EXISTS (SELECT 1 FROM users WHERE id = me AND family_id IN (SELECT auth.family_ids())) THEN PERFORM not_allowed(); END IF;
    UPDATE users u SET birth_date = CASE WHEN p_changes ? 'birth_date' THEN (p_changes ->> 'birth_date')::date ELSE u.birth_date END,
        composition_language = CASE WHEN p_changes ? 'composition_language' THEN p_changes ->> 'composition_language' ELSE u.composition_language END,
        composition_prompt_language = CASE WHEN p_changes ? 'composition_prompt_language' THEN p_changes ->> 'composition_prompt_language' ELSE u.composition_prompt_language END,
        current_school_level = CASE WHEN p_changes ? 'current_school_level' THEN p_changes ->> 'current_school_level' ELSE u.current_school_level END,
        school_year_start_month = CASE WHEN p_changes ? 'school_year_start_month' THEN (p_changes ->> 'school_year_start_month')::integer ELSE u.school_year_start_month END,
        updated_at = now()
    WHERE u.id = me;
END $$;

CREATE FUNCTION cloud_upsert_birth_date(p_birth_date date, p_user_id uuid DEFAULT NULL) RETURNS void LANGUAGE sql AS $$
    SELECT update_current_profile(jsonb_build_object('birth_date', p_birth_date), p_user_id)
$$;

CREATE FUNCTION cloud_upsert_composition_language(p_composition_language text) RETURNS void LANGUAGE sql AS $$
    SELECT update_current_profile(jsonb_build_object('composition_language', p_composition_language))
$$;

CREATE FUNCTION cloud_upsert_composition_prompt_language(p_composition_prompt_language text) RETURNS void LANGUAGE sql AS $$
    SELECT update_current_profile(jsonb_build_object('composition_prompt_language', p_composition_prompt_language))
$$;

CREATE FUNCTION cloud_upsert_school_level(p_school_level text, p_school_year_start_month integer, p_user_id uuid DEFAULT NULL) RETURNS void LANGUAGE sql AS $$
    SELECT update_current_profile(jsonb_build_object('current_school_level', p_school_level,
                                                     'school_year_start_month', p_school_year_start_month), p_user_id)
$$;

-- ---------------------------------------------------------------- consent, devices, trials

-- Records the reader's choice; on a grant the reader's recorded sessions are enrolled, on a
-- withdrawal they are removed again.
CREATE FUNCTION set_asr_corpus_consent(p_user_id uuid, reader_granted boolean) RETURNS jsonb LANGUAGE plpgsql AS $$
DECLARE
    recordings integer;
BEGIN
    IF NOT can_act_for_reader(p_user_id) AND p_user_id IS DISTINCT FROM auth.uid() THEN PERFORM not_allowed(); END IF;
    INSERT INTO asr_corpus_consent (user_id, granted, consent_version, granted_at, withdrawn_at)
    VALUES (p_user_id::text, reader_granted, '1', CASE WHEN reader_granted THEN now() END, CASE WHEN NOT reader_granted THEN now() END)
    ON CONFLICT (user_id) DO UPDATE
    SET granted = EXCLUDED.granted,
        granted_at = CASE WHEN EXCLUDED.granted THEN now() ELSE asr_corpus_consent.granted_at END,
        withdrawn_at = CASE WHEN EXCLUDED.granted THEN NULL ELSE now() END;
    SELECT count(*) INTO recordings FROM reading_sessions
    WHERE user_id = p_user_id AND recording_blob_path IS NOT NULL;
    RETURN jsonb_build_object('granted', reader_granted,
                              'enrolled', CASE WHEN reader_granted THEN recordings ELSE 0 END,
                              'removed', CASE WHEN reader_granted THEN 0 ELSE recordings END);
END $$;

CREATE FUNCTION record_reading_activity(p_kind text, p_local_date date) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    me uuid := (current_profile()).id;
BEGIN
    IF me IS NULL THEN PERFORM not_allowed(); END IF;
    INSERT INTO reading_activity (user_id, kind, local_date) VALUES (me, p_kind, p_local_date) ON CONFLICT DO NOTHING;
END $$;

-- Signs a device of the signed-in account's family out, freeing its seat.
CREATE FUNCTION device_sign_out(p_device_instance_id text) RETURNS jsonb LANGUAGE plpgsql AS $$
DECLARE
    removed integer;
BEGIN
    IF auth.uid() IS NULL THEN PERFORM not_allowed(); END IF;
    DELETE FROM devices d
    WHERE d.device_instance_id = p_device_instance_id
      AND (d.auth_user_id = auth.uid() OR d.family_id IN (SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids())));
    GET DIAGNOSTICS removed = ROW_COUNT;
    RETURN jsonb_build_object('code', CASE WHEN removed > 0 THEN 'signed_out' ELSE 'not_found' END,
                              'removed', removed,
                              'devices_in_use', (SELECT count(*) FROM devices d
                                                 WHERE d.family_id IN (SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids()))));
END $$;

-- The licence server's trial offer. There is no licence server here: no offer is made.
CREATE FUNCTION gift_pool_in_app_trial_offer(p_auth_user_id text)
    RETURNS TABLE (offered boolean, tier text, days integer, expires_at timestamptz) LANGUAGE sql AS $$
    SELECT false, NULL::text, NULL::integer, NULL::timestamptz WHERE false
$$;

-- Starting a trial needs the licence server, which is not here: always refused.
CREATE FUNCTION gift_pool_start_in_app_trial(p_auth_user_id text)
    RETURNS TABLE (started boolean, tier text, days integer, expires_at timestamptz) LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION 'In-app trials are not available' USING HINT = 'trial_unavailable';
END $$;

-- ---------------------------------------------------------------- library history

-- The changes to the family's library over the last seven days, grouped by who made them and
-- when (one group an author and hour; a book's delete a group of its own), newest first.
CREATE FUNCTION library_changes_since_previous_sign_in(p_book_id uuid)
    RETURNS TABLE (changed_from timestamptz, changed_to timestamptz, changed_by_name text, is_restore boolean,
                   books_changed integer, pages_changed integer)
    LANGUAGE sql STABLE AS $$
    SELECT min(h.changed_at), max(h.changed_at),
           (SELECT u.display_name FROM users u WHERE u.auth_user_id = h.changed_by ORDER BY u.created_at LIMIT 1),
           h.is_restore,
           count(DISTINCT h.book_id) FILTER (WHERE h.page_id IS NULL)::integer,
           count(DISTINCT h.page_id)::integer
    FROM library_history h
    WHERE h.family_id IN (SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids()))
      AND (p_book_id IS NULL OR h.book_id = p_book_id)
      AND h.changed_at > now() - interval '7 days'
    GROUP BY h.changed_by, h.is_restore, date_trunc('hour', h.changed_at), CASE WHEN h.op = 'DELETE' AND h.page_id IS NULL THEN h.id END
    ORDER BY max(h.changed_at) DESC
$$;

-- Puts each book of the family (or the one book) back as it was at p_at: its fields, and its pages
-- (changed ones restored, ones added since removed, ones deleted since recreated). A book deleted
-- since is named, not recreated. With p_commit false it only reports what it would do.
CREATE FUNCTION library_restore_to_previous_sign_in(p_commit boolean, p_at timestamptz, p_user_id uuid, p_book_id uuid)
    RETURNS TABLE (book_id uuid, title text, book_fields_restored boolean, pages_restored integer, pages_removed integer,
                   pages_recreated integer, pictures_missing integer, book_deleted_since boolean, book_recreated boolean,
                   book_archived boolean, restored_at timestamptz)
    LANGUAGE plpgsql AS $$
DECLARE
    b record;
    p record;
    live books;
    old_book jsonb;
    first_op text;
    n_restored integer;
    n_removed integer;
    n_recreated integer;
BEGIN
    IF auth.uid() IS NULL THEN PERFORM not_allowed(); END IF;
    PERFORM set_config('almebex.restoring', 'on', true);
    FOR b IN
        SELECT DISTINCT h.book_id FROM library_history h
        WHERE h.changed_at > p_at AND (p_book_id IS NULL OR h.book_id = p_book_id)
          AND h.family_id IN (SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids()))
    LOOP
        live := (SELECT x FROM books x WHERE x.id = b.book_id);
        -- The book as it was at p_at: the old row of its first change after p_at (none if it was added since).
        first_op := NULL; old_book := NULL;
        SELECT h.op, h.old_row INTO first_op, old_book FROM library_history h
        WHERE h.book_id = b.book_id AND h.page_id IS NULL AND h.changed_at > p_at ORDER BY h.id LIMIT 1;
        n_restored := 0; n_removed := 0; n_recreated := 0;
        IF live.id IS NOT NULL AND first_op IS DISTINCT FROM 'INSERT' THEN
            FOR p IN
                SELECT DISTINCT ON (h.page_id) h.page_id, h.op, h.old_row FROM library_history h
                WHERE h.book_id = b.book_id AND h.page_id IS NOT NULL AND h.changed_at > p_at
                ORDER BY h.page_id, h.id
            LOOP
                IF p.op = 'INSERT' THEN
                    IF EXISTS (SELECT 1 FROM pages WHERE id = p.page_id) THEN
                        n_removed := n_removed + 1;
                        IF p_commit THEN DELETE FROM pages WHERE id = p.page_id; END IF;
                    END IF;
                ELSIF EXISTS (SELECT 1 FROM pages WHERE id = p.page_id) THEN
                    n_restored := n_restored + 1;
                    IF p_commit THEN
                        UPDATE pages t SET page_number = r.page_number, image_blob_path = r.image_blob_path,
                               original_ocr_text = r.original_ocr_text, reference_text = r.reference_text, pinyin = r.pinyin,
                               english_translation = r.english_translation, printed_pinyin = r.printed_pinyin,
                               skipped = r.skipped, text_source = r.text_source, text_source_at = r.text_source_at,
                               removed_at = r.removed_at, version = t.version + 1, updated_at = now()
                        FROM jsonb_populate_record(NULL::pages, p.old_row) r WHERE t.id = p.page_id;
                    END IF;
                ELSE
                    n_recreated := n_recreated + 1;
                    IF p_commit THEN
                        INSERT INTO pages SELECT * FROM jsonb_populate_record(NULL::pages, p.old_row);
                    END IF;
                END IF;
            END LOOP;
            IF p_commit AND old_book IS NOT NULL THEN
                UPDATE books t SET title = r.title, author = r.author, summary = r.summary, language = r.language,
                       subject_tags = r.subject_tags, cover_blob_path = r.cover_blob_path, page_count = r.page_count,
                       status = r.status, visibility = r.visibility, deleted_at = r.deleted_at,
                       version = t.version + 1, updated_at = now()
                FROM jsonb_populate_record(NULL::books, old_book) r WHERE t.id = b.book_id;
            END IF;
        END IF;
        book_id := b.book_id;
        title := coalesce(live.title, old_book ->> 'title',
                          (SELECT h.old_row ->> 'title' FROM library_history h
                           WHERE h.book_id = b.book_id AND h.page_id IS NULL AND h.old_row IS NOT NULL ORDER BY h.id DESC LIMIT 1));
        book_fields_restored := live.id IS NOT NULL AND old_book IS NOT NULL;
        pages_restored := n_restored;
        pages_removed := n_removed;
        pages_recreated := n_recreated;
        pictures_missing := 0;
        book_deleted_since := live.id IS NULL;
        book_recreated := false;
        book_archived := live.deleted_at IS NOT NULL;
        restored_at := CASE WHEN p_commit THEN now() END;
        RETURN NEXT;
    END LOOP;
END $$;

-- ---------------------------------------------------------------- book import

-- An imported PDF's book, made under the id the client chose, in the caller's family as a draft without
-- pages. A second call for the same id (a retried import) finds it there and answers 'existing'.
CREATE FUNCTION import_book_atomic(p_book_id uuid, p_title text, p_language text, p_source_filename text,
    p_extension text, p_looks_like_isbn text, p_total_pages_in_file integer) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    me users := current_profile();
BEGIN
    IF me.id IS NULL OR me.family_id IS NULL THEN PERFORM not_allowed(); END IF;
    IF EXISTS (SELECT 1 FROM books WHERE id = p_book_id) THEN
        IF NOT EXISTS (SELECT 1 FROM books WHERE id = p_book_id AND family_id IN (SELECT auth.family_ids())) THEN
            PERFORM not_allowed();
        END IF;
        RETURN 'existing';
    END IF;
    INSERT INTO books (id, family_id, title, language, page_count, status, visibility, source, content_type,
                       source_filename, extension, looks_like_isbn, total_pages_in_file, added_by)
    VALUES (p_book_id, me.family_id, p_title, p_language, 0, 'draft', 'family', 'upload', 'book',
            p_source_filename, p_extension, p_looks_like_isbn, p_total_pages_in_file, me.id);
    RETURN 'created';
END $$;

-- One batch of an import's page rows. With p_replace, rows of the same page numbers go first, so a
-- retried batch leaves one row a page.
CREATE FUNCTION import_pages_atomic(p_book_id uuid, p_replace boolean, p_pages jsonb) RETURNS integer LANGUAGE plpgsql AS $$
DECLARE
    n integer;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM books WHERE id = p_book_id AND family_id IN (SELECT auth.family_ids())) THEN
        PERFORM not_allowed();
    END IF;
    IF p_replace THEN
        DELETE FROM pages WHERE book_id = p_book_id
            AND page_number IN (SELECT (e ->> 'page_number')::integer FROM jsonb_array_elements(p_pages) e);
    END IF;
    INSERT INTO pages (book_id, page_number, image_blob_path, original_ocr_text, reference_text, text_source, text_source_at)
    SELECT p_book_id, (e ->> 'page_number')::integer, e ->> 'image_blob_path', e ->> 'original_ocr_text',
           e ->> 'reference_text', e ->> 'text_source', CASE WHEN e ->> 'text_source' IS NOT NULL THEN now() END
    FROM jsonb_array_elements(p_pages) e;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$;

-- The import's last step: the book's page count, once every batch is in.
CREATE FUNCTION finish_book_import(p_book_id uuid, p_page_count integer) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE books SET page_count = p_page_count, updated_at = now()
    WHERE id = p_book_id AND family_id IN (SELECT auth.family_ids());
    IF NOT FOUND THEN PERFORM not_allowed(); END IF;
END $$;

-- The notification dispatcher's badge part: an earned badge is a BADGE_EARNED notification for its reader,
-- unless the reader muted that category (a notification_prefs row, matched ignoring case as the app does).
CREATE FUNCTION notify_badge_earned() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM notification_prefs WHERE user_id = NEW.user_id AND upper(category) = 'BADGE_EARNED') THEN
        INSERT INTO notifications (user_id, type, payload)
        VALUES (NEW.user_id, 'BADGE_EARNED', jsonb_build_object('title', 'Badge earned', 'body', NEW.badge_type));
    END IF;
    RETURN NEW;
END $$;
CREATE TRIGGER notify_badge_earned AFTER INSERT ON badges FOR EACH ROW EXECUTE FUNCTION notify_badge_earned();

-- ---------------------------------------------------------------- row-level security
-- .ci/db loads this file as a role that owns every object, and the app signs in as another role that
-- holds only row rights: the policies below give it the rows of the signed-in account's families (and
-- its own users rows), and let a teacher read what an active reader access grant shares. Functions run
-- as the owner (SECURITY DEFINER): each makes its own checks, and some act across families.

CREATE FUNCTION auth.family_ids() RETURNS SETOF uuid LANGUAGE sql STABLE AS $$
    SELECT family_id FROM users WHERE id IN (SELECT current_profile_ids()) AND family_id IS NOT NULL
$$;

-- The readers the signed-in account holds an active grant for, as their teacher.
CREATE FUNCTION auth.granted_reader_ids() RETURNS SETOF uuid LANGUAGE sql STABLE AS $$
    SELECT reader_id FROM reader_access_grants
    WHERE status = 'active' AND expires_at > now() AND teacher_id IN (SELECT current_profile_ids())
$$;

-- The teachers that asked for or hold access to readers of the signed-in account's families.
CREATE FUNCTION auth.granted_teacher_ids() RETURNS SETOF uuid LANGUAGE sql STABLE AS $$
    SELECT g.teacher_id FROM reader_access_grants g JOIN users r ON r.id = g.reader_id
    WHERE g.status <> 'revoked' AND r.family_id IN (SELECT auth.family_ids())
$$;

-- A family the signed-in account may join: one nobody belongs to yet (just created), or one with an
-- open invite for the account's email or an open join code.
CREATE FUNCTION auth.may_join(p_family_id uuid) RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT NOT EXISTS (SELECT 1 FROM users WHERE family_id = p_family_id)
        OR EXISTS (SELECT 1 FROM family_invites i WHERE i.family_id = p_family_id AND i.status = 'pending'
                   AND i.expires_at > now() AND (i.email IS NULL OR lower(i.email) = lower(auth.email())))
$$;

-- A device another account signed in on passes to the signed-in account: its row is handed over
-- before the device's upsert, which can't see another family's row.
CREATE FUNCTION devices_hand_over() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM devices WHERE device_instance_id = NEW.device_instance_id AND auth_user_id IS DISTINCT FROM auth.uid();
    RETURN NEW;
END $$;
CREATE TRIGGER devices_hand_over BEFORE INSERT ON devices FOR EACH ROW EXECUTE FUNCTION devices_hand_over();

-- A family member's activity row (flash-card sessions, games, tests...) belongs to that member's family; the
-- app leaves the family unset on some of them (flash-card sessions send the empty id). Its policy then checks it.
CREATE FUNCTION family_from_user() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.family_id := coalesce((SELECT family_id FROM users WHERE id = NEW.user_id), NEW.family_id);
    RETURN NEW;
END $$;

DO $$
DECLARE
    f regprocedure;
    t record;
BEGIN
    FOR f IN SELECT p.oid FROM pg_proc p WHERE p.pronamespace IN ('public'::regnamespace, 'auth'::regnamespace) LOOP
        EXECUTE format('ALTER FUNCTION %s SECURITY DEFINER SET search_path = public', f);
    END LOOP;
    FOR t IN SELECT c.relname,
                    EXISTS (SELECT 1 FROM pg_attribute a WHERE a.attrelid = c.oid AND a.attname = 'user_id') AS has_user,
                    EXISTS (SELECT 1 FROM pg_attribute a WHERE a.attrelid = c.oid AND a.attname = 'reader_id') AS has_reader
             FROM pg_class c JOIN pg_attribute a ON a.attrelid = c.oid AND a.attname = 'family_id'
             WHERE c.relnamespace = 'public'::regnamespace AND c.relkind = 'r' LOOP
        EXECUTE format('ALTER TABLE %I ENABLE ROW LEVEL SECURITY', t.relname);
        EXECUTE format('CREATE POLICY family_rows ON %I USING (family_id IN (SELECT auth.family_ids()))', t.relname);
        IF t.has_user THEN
            EXECUTE format('CREATE TRIGGER family_from_user BEFORE INSERT ON %I FOR EACH ROW EXECUTE FUNCTION family_from_user()', t.relname);
        END IF;
        IF t.has_user OR t.has_reader THEN
            EXECUTE format('CREATE POLICY granted_rows ON %I FOR SELECT USING (%I IN (SELECT auth.granted_reader_ids()))',
                           t.relname, CASE WHEN t.has_user THEN 'user_id' ELSE 'reader_id' END);
        END IF;
    END LOOP;
END $$;

CREATE POLICY own_rows ON users FOR SELECT USING (auth_user_id = auth.uid());
CREATE POLICY own_rows_update ON users FOR UPDATE USING (auth_user_id = auth.uid());
CREATE POLICY joining ON users FOR INSERT WITH CHECK (auth_user_id = auth.uid() AND auth.may_join(family_id));
CREATE POLICY granted_rows ON users FOR SELECT
    USING (id IN (SELECT auth.granted_reader_ids()) OR id IN (SELECT auth.granted_teacher_ids()));

ALTER TABLE families ENABLE ROW LEVEL SECURITY;
CREATE POLICY family_rows ON families USING (id IN (SELECT auth.family_ids()));
CREATE POLICY creating ON families FOR INSERT WITH CHECK (auth.uid() IS NOT NULL);
CREATE POLICY joining ON families FOR SELECT USING (auth.may_join(id));

CREATE POLICY invited ON family_invites FOR SELECT
    USING (status = 'pending' AND (email IS NULL OR lower(email) = lower(auth.email())));

CREATE POLICY own_rows ON devices USING (auth_user_id = auth.uid());

CREATE POLICY granted_rows ON books FOR SELECT USING (id IN (SELECT id FROM granted_reader_books));

-- Edit requests carry no family of their own: they are the family's whose book (or page) they propose to change.
ALTER TABLE book_edit_requests ENABLE ROW LEVEL SECURITY;
CREATE POLICY family_rows ON book_edit_requests
    USING (book_id IN (SELECT id FROM books WHERE family_id IN (SELECT auth.family_ids())));
ALTER TABLE page_edit_requests ENABLE ROW LEVEL SECURITY;
CREATE POLICY family_rows ON page_edit_requests
    USING (page_id IN (SELECT p.id FROM pages p JOIN books b ON b.id = p.book_id WHERE b.family_id IN (SELECT auth.family_ids())));
-- A worksheet session is its reader's own.
ALTER TABLE worksheet_sessions ENABLE ROW LEVEL SECURITY;
CREATE POLICY own_rows ON worksheet_sessions USING (user_id IN (SELECT current_profile_ids()));
-- Notifications and their mutes are their user's own.
ALTER TABLE notifications ENABLE ROW LEVEL SECURITY;
CREATE POLICY own_rows ON notifications USING (user_id IN (SELECT current_profile_ids()));
ALTER TABLE notification_prefs ENABLE ROW LEVEL SECURITY;
CREATE POLICY own_rows ON notification_prefs USING (user_id IN (SELECT current_profile_ids()));

ALTER VIEW assignments SET (security_invoker = true);
ALTER VIEW assignment_progress SET (security_invoker = true);
ALTER VIEW v_listening_sessions SET (security_invoker = true);
ALTER VIEW spelling_section_cadence SET (security_invoker = true);
