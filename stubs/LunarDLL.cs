// Lunar Compress (Lunar Compress.dll, Windows 専用のネイティブ DLL) の代わりに動く置き換えです。
// L3Edit が呼ぶメンバだけを、L3Edit が渡す値 (LoROM・0x200 バイトのヘッダ・形式 1 (LZ2)・2bpp) について実装しています。
using System;
using System.IO;
using System.Collections.Generic;

namespace LM
{
	/// <summary>
	/// romType and header are ignored: every address is mapped as LoROM behind a 0x200-byte header,
	/// whereas Lunar Compress chooses the mapping from these two arguments.
	/// </summary>
	public unsafe static class LunarDLL
	{
		private static FileStream fs;

		public static bool LunarOpenFile(string file,uint mode){
			LunarCloseFile();
			try{
				fs=new FileStream(file,FileMode.Open,mode==0?FileAccess.Read:FileAccess.ReadWrite);
				return true;
			}catch(Exception){
				return false;
			}
		}
		public static bool LunarCloseFile(){
			if(fs==null)return false;
			fs.Close();
			fs=null;
			return true;
		}
		public static uint LunarGetFileSize(){
			return (uint)fs.Length;
		}

		private static byte next(){
			int b=fs.ReadByte();
			if(b<0)throw new EndOfStreamException();
			return (byte)b;
		}
		public static uint LunarReadFile(out byte dest,uint size,uint addr,uint seek){
			dest=0;
			if(seek!=0)fs.Seek(addr,SeekOrigin.Begin);
			fixed(byte* p=&dest){
				for(uint i=0;i<size;++i)p[i]=next();
			}
			return size;
		}
		public static uint LunarWriteFile(ref byte src,uint size,uint addr,uint seek){
			if(seek!=0)fs.Seek(addr,SeekOrigin.Begin);
			fixed(byte* p=&src){
				for(uint i=0;i<size;++i)fs.WriteByte(p[i]);
			}
			return size;
		}

		public static uint LunarSNEStoPC(uint addr,uint romType,uint header){
			return ((addr>>16)&0x7F)*0x8000+(addr&0x7FFF)+0x200;
		}
		public static uint LunarPCtoSNES(uint addr,uint romType,uint header){
			addr-=0x200;
			return (addr/0x8000)<<16|(addr&0x7FFF)|0x8000;
		}
		public static uint LunarSNEStoPCRGB(uint col){
			uint ret=0;
			for(int i=0;i<3;++i){
				uint c=(col>>(i*5))&0x1F;
				ret|=((c<<3)|(c>>2))<<(16-i*8);
			}
			return ret;
		}

		// 形式 1: SMW のグラフィックの LZ2 圧縮
		public static uint LunarDecompress(out byte dest,uint addr,uint maxSize,uint format,uint format2,ref uint last){
			// format and format2 are never read, so only the LZ2 stream is decoded, while Lunar
			// Compress selects among many compression formats by them.
			dest=0;
			List<byte> o=new List<byte>();
			fs.Seek(addr,SeekOrigin.Begin);
			while(true){
				int h=next();
				if(h==0xFF)break;
				int c=h>>5,l=h&0x1F;
				if(c==7){
					c=(h>>2)&7;
					l=(h&3)*0x100+next();
				}
				++l;
				if(c==0){
					for(int i=0;i<l;++i)o.Add(next());
				}
				else if(c==1){
					byte b=next();
					for(int i=0;i<l;++i)o.Add(b);
				}
				else if(c==2){
					byte b0=next(),b1=next();
					for(int i=0;i<l;++i)o.Add((i&1)==0?b0:b1);
				}
				else if(c==3){
					byte b=next();
					for(int i=0;i<l;++i)o.Add((byte)(b+i));
				}
				else if(c==4){
					int a=next()*0x100;
					a+=next();
					for(int i=0;i<l;++i)o.Add(o[a+i]);
				}
			}
			last=(uint)fs.Position;
			uint n=Math.Min((uint)o.Count,maxSize);
			fixed(byte* p=&dest){
				for(int i=0;i<n;++i)p[i]=o[i];
			}
			return n;
		}

		public static bool LunarCreatePixelMap(ref byte src,out byte dest,uint numTiles,uint gfxType){
			dest=0;
			fixed(byte* s=&src,d=&dest){
				for(uint i=0;i<numTiles*64;++i){
					byte* row=s+i/64*16+i%64/8*2;
					int bit=7-(int)(i%8);
					d[i]=(byte)(((row[0]>>bit)&1)|((row[1]>>bit)&1)<<1);
				}
			}
			return true;
		}

		// minRange 以上 maxRange 未満の空き (RATS で守られていない 0x00 の並び) に RATS タグを付けて書き込みます
		public static uint LunarWriteRatArea(ref byte src,uint size,uint preferred,uint minRange,uint maxRange,uint flags){
			byte[] rom=new byte[fs.Length];
			fs.Seek(0,SeekOrigin.Begin);
			fs.Read(rom,0,rom.Length);
			uint run=0;
			for(uint a=minRange;a<maxRange;++a){
				if((a-0x200)%0x8000==0)run=0;
				if(a+8<=rom.Length && rom[a]=='S' && rom[a+1]=='T' && rom[a+2]=='A' && rom[a+3]=='R'
					&& (rom[a+4]^rom[a+6])==0xFF && (rom[a+5]^rom[a+7])==0xFF){
					a+=(uint)(8+rom[a+4]+rom[a+5]*0x100);
					run=0;
					continue;
				}
				run=rom[a]==0?run+1:0;
				if(run<size+8)continue;
				uint at=a+1-run;
				byte[] tag={(byte)'S',(byte)'T',(byte)'A',(byte)'R',(byte)(size-1),(byte)((size-1)>>8),(byte)~(size-1),(byte)(~(size-1)>>8)};
				LunarWriteFile(ref tag[0],8,at,1);
				LunarWriteFile(ref src,size,at+8,1);
				return at+8;
			}
			return 0;
		}
	}
}
