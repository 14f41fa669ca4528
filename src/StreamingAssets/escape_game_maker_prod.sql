-- 端末のデータベースが無いときに実行するスキーマ
-- idは削除後も再利用しない（プロセスの値や孤立した行が古いidを指しうるため）

create table games (
    id integer primary key autoincrement,
    name text,
    start_scene_id integer,
    end_scene_id integer,
    image_counter integer,
    scene_counter integer,
    item_counter integer,
    flag_counter integer,
    clear_flag integer,
    public_flag integer,
    public_id text,
    deleted_at timestamp
);

create table scenes (
    id integer primary key autoincrement,
    game_id integer,
    name text,
    background_image_id integer
);

create table scene_images (
    id integer primary key autoincrement,
    scene_id integer,
    x real,
    y real,
    width real,
    height real,
    image_id integer,
    visible integer
);

create table images (
    id integer primary key autoincrement,
    game_id integer,
    name text,
    path text,
    type integer
);

create table events (
    id integer primary key autoincrement,
    scene_id integer,
    item_id integer,
    item_state_id integer,
    type integer,
    x real,
    y real,
    width real,
    height real
);

create table processes (
    id integer primary key autoincrement,
    game_id integer,
    scene_id integer,
    item_id integer,
    item_state_id integer,
    event_id integer,
    parent_process_id integer,
    type integer,
    value text,
    number integer
);

create table flags (
    id integer primary key autoincrement,
    game_id integer,
    name text,
    type integer
);

create table items (
    id integer primary key autoincrement,
    game_id integer,
    name text,
    start_state_id integer,
    state_counter integer
);

create table item_states (
    id integer primary key autoincrement,
    name text,
    game_id integer,
    item_id integer,
    image_id integer
);

create table likes (
    id text
);
