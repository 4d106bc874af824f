/*
 * A single Windows Forms window that edits a 32×32 grid of 16-bit tilemap words read from a ROM
 * through LunarDLL, and writes the grid back. Opening a file decodes graphics slots 40–43 into gfx
 * and replays the tilemap stream addressed by pointer slot 4 into tile. It also closes the file
 * before drawing. A brush word, tmp, is edited through the side controls or picked with a right
 * click, and is stamped onto the grid with a left click. Saving reopens the file for writing and
 * emits the grid from row 5 down as one raw run.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace L3Edit
{
	public class L3Edit : System.Windows.Forms.Form
	{
		string fn = null;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.PictureBox pictL3;
		private System.Windows.Forms.MenuItem mFile;
		private System.Windows.Forms.MenuItem mOpen;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.OpenFileDialog openSMC;
		private System.Windows.Forms.MenuItem mClose;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem mExit;

		/// <summary>
		/// Decoded pixels at one byte per pixel, 64 bytes per 8×8 tile: 0x8000 bytes hold 512
		/// tiles, matching the 9-bit tile number mask 0x1FF.
		/// </summary>
		private byte[] gfx;
		/// <summary>
		/// Stream target addresses are rebased by this value, so 0x5000 maps to tile[0].
		/// </summary>
		private uint VRAMbase;
		/// <summary>
		/// Map words, row-major with 0x20 per row. Bits 0–8 are the tile number, 10–12 the palette,
		/// 13 priority, 14 flip X and 15 flip Y.
		/// </summary>
		private ushort[] tile;
		/// <summary>
		/// Brush word with the same bit layout as tile, stamped by left clicks and shown in
		/// pictTmp.
		/// </summary>
		private ushort tmp;

		private Bitmap bmp,btmp;
		private Color[][] palette;
		private Color back;
		private System.Windows.Forms.PictureBox pictTmp;
		private System.Windows.Forms.CheckBox chkFlipX;
		private System.Windows.Forms.CheckBox chkFlipY;
		private System.Windows.Forms.ComboBox comboPalette;
		private System.Windows.Forms.TextBox txtGFX;
		private System.Windows.Forms.Label lblGFX;
		private System.Windows.Forms.Button btnGFXch;
		private System.Windows.Forms.MenuItem mSave;
		private System.Windows.Forms.PictureBox lineStatus;
		private System.Windows.Forms.PictureBox lineLeft;
		private System.Windows.Forms.PictureBox lineRight;
		private System.Windows.Forms.PictureBox lineBottom;
		private System.Windows.Forms.CheckBox chkPriority;
		private System.Windows.Forms.MenuItem mView;
		private System.Windows.Forms.MenuItem mStatusOnOff;
		private System.Windows.Forms.MenuItem mColOnOff;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public L3Edit()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			// The tables must exist before any file is opened, because painting reads gfx and tile
			// directly.
			gfx=new byte[0x8000];
			Array.Clear(gfx,0,gfx.Length);
			VRAMbase=0x5000;
			tile=new ushort[32*32];
			Array.Clear(tile,0,tile.Length);
			makePalette();
			bmp=new Bitmap(0x100,0x100);
			btmp=new Bitmap(0x40,0x40);
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.mFile = new System.Windows.Forms.MenuItem();
			this.mOpen = new System.Windows.Forms.MenuItem();
			this.pictL3 = new System.Windows.Forms.PictureBox();
			this.openSMC = new System.Windows.Forms.OpenFileDialog();
			this.mClose = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mExit = new System.Windows.Forms.MenuItem();
			this.pictTmp = new System.Windows.Forms.PictureBox();
			this.chkFlipX = new System.Windows.Forms.CheckBox();
			this.chkFlipY = new System.Windows.Forms.CheckBox();
			this.comboPalette = new System.Windows.Forms.ComboBox();
			this.txtGFX = new System.Windows.Forms.TextBox();
			this.lblGFX = new System.Windows.Forms.Label();
			this.btnGFXch = new System.Windows.Forms.Button();
			this.mSave = new System.Windows.Forms.MenuItem();
			this.lineStatus = new System.Windows.Forms.PictureBox();
			this.lineLeft = new System.Windows.Forms.PictureBox();
			this.lineRight = new System.Windows.Forms.PictureBox();
			this.lineBottom = new System.Windows.Forms.PictureBox();
			this.chkPriority = new System.Windows.Forms.CheckBox();
			this.mView = new System.Windows.Forms.MenuItem();
			this.mStatusOnOff = new System.Windows.Forms.MenuItem();
			this.mColOnOff = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 256);
			this.statusBar.Name = "statusBar";
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new System.Drawing.Size(370, 22);
			this.statusBar.TabIndex = 0;
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.mFile,
																					 this.mView});
			// 
			// mFile
			// 
			this.mFile.Index = 0;
			this.mFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.mOpen,
																				  this.mSave,
																				  this.mClose,
																				  this.menuItem2,
																				  this.mExit});
			this.mFile.Text = "ファイル(&F)";
			// 
			// mOpen
			// 
			this.mOpen.Index = 0;
			this.mOpen.Text = "開く(&O)";
			this.mOpen.Click += new System.EventHandler(this.mOpen_Click);
			// 
			// pictL3
			// 
			this.pictL3.BackColor = System.Drawing.Color.Black;
			this.pictL3.Location = new System.Drawing.Point(0, 0);
			this.pictL3.Name = "pictL3";
			this.pictL3.Size = new System.Drawing.Size(256, 256);
			this.pictL3.TabIndex = 1;
			this.pictL3.TabStop = false;
			this.pictL3.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictL3_MouseDown);
			// 
			// openSMC
			// 
			this.openSMC.Filter = "SMWRom|*.smc";
			// 
			// mClose
			// 
			this.mClose.Index = 2;
			this.mClose.Text = "閉じる(&C)";
			this.mClose.Visible = false;
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 3;
			this.menuItem2.Text = "-";
			// 
			// mExit
			// 
			this.mExit.Index = 4;
			this.mExit.Text = "終了(&X)";
			this.mExit.Click += new System.EventHandler(this.mExit_Click);
			// 
			// pictTmp
			// 
			this.pictTmp.BackColor = System.Drawing.Color.Black;
			this.pictTmp.Location = new System.Drawing.Point(280, 8);
			this.pictTmp.Name = "pictTmp";
			this.pictTmp.Size = new System.Drawing.Size(64, 64);
			this.pictTmp.TabIndex = 2;
			this.pictTmp.TabStop = false;
			// 
			// chkFlipX
			// 
			this.chkFlipX.Location = new System.Drawing.Point(272, 80);
			this.chkFlipX.Name = "chkFlipX";
			this.chkFlipX.Size = new System.Drawing.Size(88, 24);
			this.chkFlipX.TabIndex = 3;
			this.chkFlipX.Text = "FlipX";
			this.chkFlipX.CheckedChanged += new System.EventHandler(this.chkFlipX_CheckedChanged);
			// 
			// chkFlipY
			// 
			this.chkFlipY.Location = new System.Drawing.Point(272, 104);
			this.chkFlipY.Name = "chkFlipY";
			this.chkFlipY.Size = new System.Drawing.Size(88, 24);
			this.chkFlipY.TabIndex = 4;
			this.chkFlipY.Text = "FlipY";
			this.chkFlipY.CheckedChanged += new System.EventHandler(this.chkFlipY_CheckedChanged);
			// 
			// comboPalette
			// 
			this.comboPalette.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboPalette.Items.AddRange(new object[] {
															  "パレット0",
															  "パレット1",
															  "パレット2",
															  "パレット3",
															  "パレット4",
															  "パレット5",
															  "パレット6",
															  "パレット7"});
			this.comboPalette.Location = new System.Drawing.Point(272, 160);
			this.comboPalette.Name = "comboPalette";
			this.comboPalette.Size = new System.Drawing.Size(88, 20);
			this.comboPalette.TabIndex = 5;
			this.comboPalette.SelectedIndexChanged += new System.EventHandler(this.comboPalette_SelectedIndexChanged);
			// 
			// txtGFX
			// 
			this.txtGFX.Location = new System.Drawing.Point(272, 200);
			this.txtGFX.Name = "txtGFX";
			this.txtGFX.Size = new System.Drawing.Size(88, 19);
			this.txtGFX.TabIndex = 6;
			this.txtGFX.Text = "";
			// 
			// lblGFX
			// 
			this.lblGFX.Location = new System.Drawing.Point(264, 184);
			this.lblGFX.Name = "lblGFX";
			this.lblGFX.Size = new System.Drawing.Size(48, 16);
			this.lblGFX.TabIndex = 7;
			this.lblGFX.Text = "GFX";
			// 
			// btnGFXch
			// 
			this.btnGFXch.Location = new System.Drawing.Point(296, 224);
			this.btnGFXch.Name = "btnGFXch";
			this.btnGFXch.Size = new System.Drawing.Size(48, 24);
			this.btnGFXch.TabIndex = 8;
			this.btnGFXch.Text = "変更";
			this.btnGFXch.Click += new System.EventHandler(this.btnGFXch_Click);
			// 
			// mSave
			// 
			this.mSave.Index = 1;
			this.mSave.Text = "保存(&S)";
			this.mSave.Click += new System.EventHandler(this.mSave_Click);
			// 
			// lineStatus
			// 
			this.lineStatus.BackColor = System.Drawing.Color.Red;
			this.lineStatus.Location = new System.Drawing.Point(0, 39);
			this.lineStatus.Name = "lineStatus";
			this.lineStatus.Size = new System.Drawing.Size(256, 1);
			this.lineStatus.TabIndex = 9;
			this.lineStatus.TabStop = false;
			// 
			// lineLeft
			// 
			this.lineLeft.BackColor = System.Drawing.Color.Blue;
			this.lineLeft.Location = new System.Drawing.Point(63, 40);
			this.lineLeft.Name = "lineLeft";
			this.lineLeft.Size = new System.Drawing.Size(1, 153);
			this.lineLeft.TabIndex = 10;
			this.lineLeft.TabStop = false;
			// 
			// lineRight
			// 
			this.lineRight.BackColor = System.Drawing.Color.Blue;
			this.lineRight.Location = new System.Drawing.Point(192, 40);
			this.lineRight.Name = "lineRight";
			this.lineRight.Size = new System.Drawing.Size(1, 153);
			this.lineRight.TabIndex = 11;
			this.lineRight.TabStop = false;
			// 
			// lineBottom
			// 
			this.lineBottom.BackColor = System.Drawing.Color.Blue;
			this.lineBottom.Location = new System.Drawing.Point(64, 192);
			this.lineBottom.Name = "lineBottom";
			this.lineBottom.Size = new System.Drawing.Size(128, 1);
			this.lineBottom.TabIndex = 12;
			this.lineBottom.TabStop = false;
			// 
			// chkPriority
			// 
			this.chkPriority.Location = new System.Drawing.Point(272, 127);
			this.chkPriority.Name = "chkPriority";
			this.chkPriority.Size = new System.Drawing.Size(88, 24);
			this.chkPriority.TabIndex = 13;
			this.chkPriority.Text = "Priority";
			this.chkPriority.CheckedChanged += new System.EventHandler(this.chkPriority_CheckedChanged);
			// 
			// mView
			// 
			this.mView.Index = 1;
			this.mView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.mStatusOnOff,
																				  this.mColOnOff});
			this.mView.Text = "表示(&V)";
			// 
			// mStatusOnOff
			// 
			this.mStatusOnOff.Checked = true;
			this.mStatusOnOff.Index = 0;
			this.mStatusOnOff.Text = "ステータスバー境界";
			this.mStatusOnOff.Click += new System.EventHandler(this.mStatusOnOff_Click);
			// 
			// mColOnOff
			// 
			this.mColOnOff.Checked = true;
			this.mColOnOff.Index = 1;
			this.mColOnOff.Text = "当り判定";
			this.mColOnOff.Click += new System.EventHandler(this.mColOnOff_Click);
			// 
			// L3Edit
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(370, 278);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.chkPriority,
																		  this.lineBottom,
																		  this.lineRight,
																		  this.lineLeft,
																		  this.lineStatus,
																		  this.btnGFXch,
																		  this.lblGFX,
																		  this.txtGFX,
																		  this.comboPalette,
																		  this.chkFlipY,
																		  this.chkFlipX,
																		  this.pictTmp,
																		  this.pictL3,
																		  this.statusBar});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Menu = this.mainMenu;
			this.Name = "L3Edit";
			this.Text = "Layer3Editor";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new L3Edit());
		}


		/// <summary>
		/// A seek of 1 reads at addr. LMReadByte() passes 0,0 to take the next byte after the
		/// previous read, which the stream parser relies on.
		/// </summary>
		private byte _LMReadByte(uint addr,uint seek){
			byte b;
			LM.LunarDLL.LunarReadFile(out b,1,addr,seek);
			return b;
		}
		private byte LMReadByte(uint addr){
			return _LMReadByte(addr,1);
		}
		private byte LMReadByte(){
			return _LMReadByte(0,0);
		}
		/// <summary>
		/// Reads the byte before addr so the next argument-less LMReadByte returns the byte at
		/// addr.
		/// </summary>
		private void LMSeek(uint addr){LMReadByte(addr-1);}
		private uint LMSnes2PC(uint addr){
			return LM.LunarDLL.LunarSNEStoPC(addr,1,1);
		}
		private uint LMPC2Snes(uint addr){
			return LM.LunarDLL.LunarPCtoSNES(addr,1,1);
		}

		private bool closeFile(){
			if(fn==null)return true;
			fn=null;
			return true;
		}
		
		/// <summary>
		/// Builds a 24-bit pointer from three 0x32-byte tables of low, middle and high bytes
		/// indexed by n. It decompresses up to 0x1000 bytes there and expands them into dest at
		/// startindex with the given bits per pixel.
		/// </summary>
		private void loadGFX(byte[] dest,int startindex,uint n,uint bpp){
			uint addr=LMReadByte(0x3B92+n);
			addr+=LMReadByte(0x3B92+0x32+n)*0x100u;
			addr+=LMReadByte(0x3B92+0x32+0x32+n)*0x10000u;
			addr=LMSnes2PC(addr);
			byte[] tmp=new byte[0x1000];
			uint ret=0;
			LM.LunarDLL.LunarDecompress(out tmp[0],addr,0x1000,1,0,ref ret);
			LM.LunarDLL.LunarCreatePixelMap(ref tmp[0],out dest[startindex]
				,0x80,bpp);
		}
		
		/// <summary>
		/// Each slot fills 0x2000 bytes, or 128 tiles, so slots 40–43 cover tile numbers
		/// 0x000–0x1FF in order.
		/// </summary>
		private void loadL3GFX(){
			loadGFX(gfx,0                        ,40,2);
			loadGFX(gfx,0x2000                   ,41,2);
			loadGFX(gfx,0x2000+0x2000            ,42,2);
			loadGFX(gfx,0x2000+0x2000+0x2000     ,43,2);
		}
		
		private Color SNESColor(uint col){
			// The alpha bits are forced on so the converted colour is opaque.
			return Color.FromArgb((int)LM.LunarDLL.LunarSNEStoPCRGB(col)
				|unchecked((int)0xFF000000));
		}
		/// <summary>
		/// Little-endian word; an end-of-stream -1 from ReadByte is not checked.
		/// </summary>
		private uint ReadWord(FileStream fs){
			int ret;
			ret=fs.ReadByte();
			ret+=fs.ReadByte()*0x100;
			return (uint)ret;
		}
		/// <summary>
		/// Reads smw.tpl from the working directory; an absent file throws out of the constructor.
		/// It skips a 4-byte header, then reads 8 palettes of 4 little-endian colour words.
		/// </summary>
		private void makePalette(){
			palette=new Color[8][];
			using(FileStream fs=new FileStream("smw.tpl",FileMode.Open,FileAccess.Read)){
				fs.ReadByte();
				fs.ReadByte();
				fs.ReadByte();
				fs.ReadByte();
				for(int i=0;i<8;++i){
					Color[] p=palette[i]=new Color[4];
					p[0]=SNESColor(ReadWord(fs));
					p[1]=SNESColor(ReadWord(fs));
					p[2]=SNESColor(ReadWord(fs));
					p[3]=SNESColor(ReadWord(fs));
				}
			}
			back=System.Drawing.Color.Cyan;
		}
		
		private void VRAMwrite(uint VRAMaddr,ushort t){
			// Unsigned subtraction makes addresses below VRAMbase wrap to huge values, so only
			// 0x5000–0x53FF pass the bounds check; others are dropped or read as 0.
			VRAMaddr-=VRAMbase;
			if(VRAMaddr<tile.Length)tile[VRAMaddr]=t;
		}
		private ushort VRAMread(uint VRAMaddr){
			VRAMaddr-=VRAMbase;
			if(VRAMaddr<tile.Length)return tile[VRAMaddr];
			return 0;
		}
		
		private uint getL3addr(uint n){
			// Three little-endian bytes per slot, read by consecutive sequential reads after the
			// first seek.
			uint addr=LMReadByte(0x29200+n*3);
			addr+=LMReadByte()*0x100u;
			addr+=LMReadByte()*0x10000u;
			return addr;
		}
		/// <summary>
		/// Mirror of getL3addr: splits addr into three little-endian bytes and writes them back
		/// into slot n.
		/// </summary>
		private void changeL3addr(uint n,uint addr){
			byte[] b=new byte[3];
			b[0]=(byte)(addr%0x100);
			addr/=0x100;
			b[1]=(byte)(addr%0x100);
			addr/=0x100;
			b[2]=(byte)(addr%0x100);
			LM.LunarDLL.LunarWriteFile(ref b[0],3,0x29200+n*3,1);
		}
		
		private void loadTiles(){
			// Cells the stream never touches keep this default word.
			for(int i=0;i<tile.Length;++i)tile[i]=0x38FC;
			tmp=0x38FC;
			
			LMSeek(LMSnes2PC(getL3addr(4)));
			while(true){
				uint t=LMReadByte();
				// A first byte with bit 7 set ends the stream; otherwise it and the next byte form
				// a big-endian target address.
				if((t&0x80)!=0)break;
				t<<=8;
				t+=LMReadByte();
				byte f1=LMReadByte();
				// The low 14 bits of the next two bytes plus one give the run length. Bit 7 of f1
				// steps 0x20 (down a column) instead of 1; bit 6 repeats one word.
				int n=(f1*0x100+LMReadByte())&0x3FFF;
				++n;
				uint inc=0x20;
				if((f1&0x80)==0)inc=1;
				if((f1&0x40)!=0){
					// Fill mode writes the same word n times.
					ushort c=LMReadByte();
					c+=(ushort)(LMReadByte()*0x100);
					for(int i=0;i<n;++i){
						VRAMwrite(t,c);
						t+=inc;
					}
				}
				else{
					// Raw mode counts n bytes, pairing them low then high. A leftover low byte at
					// an odd count is merged with the high byte already stored at t.
					bool l=true;
					ushort c=0;
					for(int i=0;i<n;++i){
						if(l){
							c=LMReadByte();
						}
						else{
							c|=(ushort)(LMReadByte()*0x100);
							VRAMwrite(t,c);
							t+=inc;
						}
						l^=true;
					}
					if(!l){
						c|=(ushort)(VRAMread(t)&0xFF00);
						VRAMwrite(t,c);
					}
				}
			}
		}
		private void paintTmpTile(){
			uint addr=(uint)(tmp&0x1FF);
			bool flipX=((tmp&0x4000)!=0),flipY=((tmp&0x8000)!=0);
			int pi=(tmp>>10)&7;
			Color[] p=palette[pi];
			Graphics gr=Graphics.FromImage(btmp);
			SolidBrush b=new SolidBrush(Color.Black);
			for(int y=0;y<8;++y){
				for(int x=0;x<8;++x){
					// The preview scales each source pixel to an 8×8 block, filling the 64×64
					// btmp; flips mirror the destination position.
					int x2=(flipX?7-x:x)*8,y2=(flipY?7-y:y)*8;
					int g=gfx[addr*64+y*8+x];
					// Colour index 0 is shown as the cyan background rather than palette entry 0.
					b.Color=g==0?back:p[g];
					gr.FillRectangle(b,x2,y2,8,8);
				}
			}
			pictTmp.Image=btmp;
		}
		private void chtmp(){
			paintTmpTile();
			chkFlipX.Checked=!((tmp&0x4000)==0);
			chkFlipY.Checked=!((tmp&0x8000)==0);
			chkPriority.Checked=!((tmp&0x2000)==0);
			comboPalette.SelectedIndex=((tmp>>10)&0x7);
			txtGFX.Text=Convert.ToString(tmp&0x1FF,16).ToUpper();
		}
		
		private void paintTile(int x,int y){
			ushort t=tile[y*0x20+x];
			uint a=(uint)(t&0x1FF);
			bool flipX=((t&0x4000)!=0),flipY=((t&0x8000)!=0);
			int pi=(t>>10)&7;
			Color[] p=palette[pi];
			// Grid cell to pixel origin: cell (3,2) starts at (24,16) in the 256×256 bmp.
			x<<=3;y<<=3;
			for(int yi=0;yi<8;++yi){
				for(int xi=0;xi<8;++xi){
					int x2=flipX?7-xi:xi,y2=flipY?7-yi:yi;
					int g=gfx[a*64+yi*8+xi];
					bmp.SetPixel(x+x2,y+y2,g==0?back:p[g]);
				}
			}
		}
		private void paintTiles(){
			for(int y=0;y<0x20;++y){
				for(int x=0;x<0x20;++x){
					paintTile(x,y);
				}
			}
			pictL3.Image=bmp;
		}
		
		private void pictL3_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			bool l=e.Button==MouseButtons.Left;
			if(!(l || e.Button==MouseButtons.Right))return;
			int x=e.X/8,y=e.Y/8;
			// Clicks outside the 32×32 grid are ignored.
			if(x<0 || y<0 || 0x20<=x || 0x20<=y)return;
			if(l){
				tile[y*0x20+x]=tmp;
				paintTile(x,y);
				pictL3.Image=bmp;
			}
			else{
				tmp=tile[y*0x20+x];
				chtmp();
			}
		}

		private void chkFlipX_CheckedChanged(object sender, System.EventArgs e)
		{
			// Setting then XOR-ing clears the bit when unchecked, so the bit always equals the box
			// state.
			tmp|=0x4000;
			if(!chkFlipX.Checked)tmp^=0x4000;
			chtmp();
		}

		private void chkFlipY_CheckedChanged(object sender, System.EventArgs e)
		{
			tmp|=0x8000;
			if(!chkFlipY.Checked)tmp^=0x8000;
			chtmp();
		}

		private void chkPriority_CheckedChanged(object sender, System.EventArgs e)
		{
			tmp|=0x2000;
			if(!chkPriority.Checked)tmp^=0x2000;
			chtmp();
		}

		private void comboPalette_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// 0xE3FF clears bits 10–12 before the palette index is placed there.
			tmp&=0xE3FF;
			tmp|=(ushort)(comboPalette.SelectedIndex<<10);
			chtmp();
		}

		private void btnGFXch_Click(object sender, System.EventArgs e)
		{
			try{
				// Non-hex text or a value above 0xFFFF throws here. Values 0x200–0xFFFF are
				// rejected by the next line, and every failure lands in the single message box.
				int i=Convert.ToUInt16(txtGFX.Text,16);
				if(0x1FF<i)throw new OverflowException();
				// Keeps bits 9–15 so only the tile number changes.
				tmp&=0xFE00;
				tmp|=(ushort)i;
				chtmp();
			}catch(Exception){
				MessageBox.Show(this,"0以上1FF以下の16進数字を入力してください","Layer3Editor");
			}
		}

		private void mOpen_Click(object sender, System.EventArgs e)
		{
			if(openSMC.ShowDialog()==DialogResult.OK){
				if(!closeFile())return;
				fn=openSMC.FileName;
				try{
					// Mode 0 opens for reading. The file is closed again before painting, and fn
					// is kept for the later save.
					if(!LM.LunarDLL.LunarOpenFile(fn,0))throw new FileNotFoundException("FileNotFound",fn);
					loadL3GFX();
					loadTiles();
					LM.LunarDLL.LunarCloseFile();
					paintTiles();
				}catch(FileNotFoundException ex){
					MessageBox.Show(this,ex.ToString(),"Layer3Editor");
					fn=null;
				}catch(IOException ex){
					MessageBox.Show(this,ex.ToString(),"Layer3Editor");
					fn=null;
				}
			}
		}

		private void mExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void mSave_Click(object sender, System.EventArgs e)
		{
			if(fn==null)return;
			if(!LM.LunarDLL.LunarOpenFile(fn,1)){
				MessageBox.Show(this,"FileNotFound","Layer3Editor");
				return;
			}
			// The header traces through loadTiles: target 0x50A0 is tile index 0xA0 (row 5), and
			// 0x06BF+1 = 1728 bytes = 864 words in raw mode with step 1. The trailing 0xFF ends
			// the stream.
			byte[] tmp=new byte[864*2+4+1];
			tmp[0]=0x50;
			tmp[1]=0xA0;
			tmp[2]=0x06;
			tmp[3]=0xBF;
			tmp[tmp.Length-1]=0xFF;
			for(int i=0;i<864;++i){		//864=27*32
				tmp[4+i*2]=(byte)(tile[i+0xA0]%0x100);
				tmp[5+i*2]=(byte)(tile[i+0xA0]/0x100);
			}
			uint addr=LMSnes2PC(getL3addr(4));
			// When the pointer holds this exact address, the data goes to a newly allocated area
			// and pointer slot 4 is repointed. Otherwise the stream is overwritten in place.
			if(addr==0x029494){
				uint r=LM.LunarDLL.LunarWriteRatArea(ref tmp[0],(uint)tmp.Length,0,0x080200,LM.LunarDLL.LunarGetFileSize(),0x020100);
				changeL3addr(4,LMPC2Snes(r));
			}
			else LM.LunarDLL.LunarWriteFile(ref tmp[0],(uint)tmp.Length,addr,1);
			
			LM.LunarDLL.LunarCloseFile();
		}

		private void mStatusOnOff_Click(object sender, System.EventArgs e)
		{
			// Toggles the menu check and uses the new state for the red status-line marker.
			bool b=(mStatusOnOff.Checked=!mStatusOnOff.Checked);
			lineStatus.Visible=b;
		}

		private void mColOnOff_Click(object sender, System.EventArgs e)
		{
			bool b=(mColOnOff.Checked=!mColOnOff.Checked);
			lineLeft.Visible=b;
			lineRight.Visible=b;
			lineBottom.Visible=b;
		}
	}
}
