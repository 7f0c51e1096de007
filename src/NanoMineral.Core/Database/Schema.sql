-- The schema of a measurement's database (version 1).
CREATE TABLE TileSet (
    Id TEXT PRIMARY KEY,
    XrayDetector TEXT,
    MacroMicronsPerPixel REAL,
    MnFWHMKeV REAL,
    BsePixelSpacingMicrons REAL,
    BackgroundBseThreshold REAL,
    BseDwellMicroseconds REAL,
    EdsDwellMilliseconds REAL,
    EdsTileSizeMicrons REAL,
    BseTileSizeMicrons REAL,
    TileSizePixels INTEGER,
    MicronWidth REAL,
    MicronHeight REAL,
    PixelsXrayed INTEGER,
    MeasurementMode INTEGER,
    AdditionalTags TEXT,
    Description TEXT,
    Sample TEXT,
    Survey TEXT,
    ElapsedAcquisitionTime REAL,
    MeasurementStartTime TEXT,
    SizeFraction TEXT,
    Replicate TEXT);

CREATE TABLE TileSetIdLookup (
    ExternalId TEXT PRIMARY KEY,
    TileSetId TEXT NOT NULL);

CREATE TABLE SegmentationSettings (
    Id TEXT PRIMARY KEY,
    TileSetId TEXT NOT NULL,
    ParticleSplitterAlgorithm TEXT,
    GrainSegmentationAlgorithm TEXT,
    Settings TEXT);

CREATE TABLE StitchInformation (
    TileSetId TEXT PRIMARY KEY,
    ImageWidth INTEGER,
    ImageHeight INTEGER);

CREATE TABLE StitchTile (
    TileSetId TEXT NOT NULL,
    TileX INTEGER,
    TileY INTEGER,
    X INTEGER,
    Y INTEGER,
    Width INTEGER,
    Height INTEGER);

CREATE TABLE MeasuredPoint (
    Id INTEGER PRIMARY KEY,
    TileX INTEGER,
    TileY INTEGER,
    PixelX INTEGER,
    PixelY INTEGER,
    XrayIndex INTEGER,
    LiveTime REAL,
    RealTime REAL);

CREATE TABLE QuantifiedElement (
    MeasuredPointId INTEGER NOT NULL,
    AtomicNumber INTEGER,
    Concentration REAL);

-- Filled by the classification and particulation that follow an import
CREATE TABLE ElementalClassification (
    MeasuredPointId INTEGER NOT NULL,
    MineralId INTEGER);

CREATE TABLE ElementHistogram (
    AtomicNumber INTEGER,
    Bin INTEGER,
    Count INTEGER);

CREATE TABLE MeasuredPointSpatialLookup (
    MeasuredPointId INTEGER NOT NULL,
    ParticleId INTEGER);
